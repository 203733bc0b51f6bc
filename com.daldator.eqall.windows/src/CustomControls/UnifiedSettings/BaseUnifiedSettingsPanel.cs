using com.daldator.eqall.core.Model;
using com.daldator.eqall.windows.Enums;
using com.daldator.eqall.windows.ViewModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace com.daldator.eqall.windows.CustomControls.UnifiedSettings
{
    /// <summary>
    /// Base of the settings panels. Initialize loads the panel's view model from the default
    /// account; the account changes a panel asks for are raised through AccountChangeRequested.
    /// </summary>
    public abstract class BaseUnifiedSettingsPanel : UserControl
    {
        public event UnifiedSettings_AccountChange AccountChangeRequested;

        public abstract ISettingsViewModel GetViewModel();

        public virtual void Initialize()
        {
            GetViewModel()?.Initialize(App.DefaultAccount);
        }

        public virtual void Uninitialize()
        {
        }

        public virtual void ShowAdvancedOptions(bool show)
        {
        }

        public virtual void UpdateForMenuSettingChange(MenuSettingsUpdateType menuSetting)
        {
        }

        protected void OnAccountChangeRequested(Account account, MenuSettingsUpdateType changeType)
        {
            AccountChangeRequested?.Invoke(account, changeType);
        }

        /// <summary>
        /// Numeric boxes take only pasted text made of digits.
        /// </summary>
        protected void TextBoxPasting(object sender, DataObjectPastingEventArgs e)
        {
            if (!BaseSettingsViewModel.IsNumber(e.DataObject.GetData(DataFormats.Text) as string))
            {
                e.CancelCommand();
            }
        }

        /// <summary>
        /// Numeric boxes take only typed digits.
        /// </summary>
        protected void NumberPreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            e.Handled = !BaseSettingsViewModel.IsNumber(e.Text);
        }
    }
}
