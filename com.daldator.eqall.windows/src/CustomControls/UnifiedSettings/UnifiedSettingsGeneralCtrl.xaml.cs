/*
 * Backs the general settings panel with a GeneralSettingsViewModel, which is both its binding
 * context and the value GetViewModel returns. The start-at-boot handler writes or removes a value
 * named after the product under the current user's Windows Run registry key, which Windows reads
 * at logon. The Outlook handler passes the bound flag on to ServiceManager.
 */
using com.daldator.eqall.windows.ViewModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using Microsoft.Win32;
using com.daldator.eqall.windows.Enums;
using System.Windows.Controls.Primitives;
using com.daldator.eqall.windows.Services;
using com.daldator.eqall.core.Model.Configuration;

namespace com.daldator.eqall.windows.CustomControls.UnifiedSettings
{
    /// <summary>
    /// Interaction logic for UnifiedSettingsGeneralCtrl.xaml
    /// </summary>
    public partial class UnifiedSettingsGeneralCtrl : BaseUnifiedSettingsPanel
    {
        public GeneralSettingsViewModel GeneralSettings { get;  }

        public UnifiedSettingsGeneralCtrl()
        {
            // The view model is created before InitializeComponent, so the property is already set
            // when handlers wired in the markup read it. It is assigned as DataContext afterwards,
            // so bindings resolve against it.
            GeneralSettings = new GeneralSettingsViewModel();
            InitializeComponent();
            DataContext = GeneralSettings;
        }

        public override ISettingsViewModel GetViewModel()
        {
            return GeneralSettings;
        }

        public override void ShowAdvancedOptions(bool show)
        {
            base.ShowAdvancedOptions(show);
            GeneralSettings.ShowAdvancedOptions = show;
        }


        private void OnStartOnBoot(object sender, RoutedEventArgs e)
        {
            string productName = "eQall";
            // IsChecked is a nullable bool, so an indeterminate state takes the removal branch,
            // the same as unchecked.
            if (StartAtBootCheckbox.IsChecked == true)
            {
                string thisPath = System.Reflection.Assembly.GetExecutingAssembly().Location;

                using (RegistryKey key = Registry.CurrentUser.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run", true))
                {

                    // Check if key is found and do stuff
                    if (key == null)
                    {
                        // If the Run key cannot be opened, nothing is written and the checkbox
                        // keeps the state the user gave it.
                        return;
                    }

                    // The path is wrapped in quotes so that a location containing spaces is read
                    // as one command.
                    key.SetValue(productName, "\"" + thisPath + "\"");
                }
            }
            else
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run", true))
                {
                    // Check if key is found and do stuff
                    if (key == null)
                    {
                        return;
                    }

                    // Passing false makes a missing value be ignored rather than raise an
                    // exception, so unchecking works even if the value was never written.
                    key.DeleteValue(productName, false);
                }
            }
        }

        private void OnLoadOutLookContacts(object sender, RoutedEventArgs e)
        {
            // Forwards the view model's current flag rather than reading the state from the
            // event's source.
            ServiceManager.Instance.SetLoadOutlookContacts(GeneralSettings.LoadOutlookContacts);
        }
    }
}
