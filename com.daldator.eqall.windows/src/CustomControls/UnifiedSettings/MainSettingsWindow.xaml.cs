/*
 * Switches sections by reacting to changes of SettingsViewModel.ActiveSettings. Buttons, back
 * navigation and Initialize only set that property. OnSettingsModelChanged then calls ShowSection,
 * which first unloads the previous section through _loadedSection and then shows and loads the new
 * one. Each panel raises its account changes through one shared handler. SetDataContext must be
 * called before anything that touches _settingsModel.
 */
using com.daldator.eqall.core.Model;
using com.daldator.eqall.windows.Enums;
using com.daldator.eqall.windows.Services;
using com.daldator.eqall.windows.ViewModel;
using log4net;
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace com.daldator.eqall.windows.CustomControls.UnifiedSettings
{
    /// <summary>
    /// The settings page. It shows the section that SettingsViewModel.ActiveSettings names, loads
    /// that section when it is shown and releases it when it is left, and applies the account
    /// changes its panels ask for.
    /// </summary>
    public partial class MainSettingsWindow : UserControl
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(MainSettingsWindow));

        /// <summary>
        /// Every panel here is subscribed to OnAccountChangeRequested and hidden when another
        /// section is shown.
        /// </summary>
        private readonly BaseUnifiedSettingsPanel[] _panels;

        /// <summary>
        /// This is null until SetDataContext runs, and every handler below depends on it.
        /// </summary>
        private SettingsViewModel _settingsModel;

        /// <summary>
        /// The section that is loaded now; Main loads nothing.
        /// </summary>
        private SettingsType _loadedSection = SettingsType.Main;

        public MainSettingsWindow()
        {
            InitializeComponent();
            _panels = new BaseUnifiedSettingsPanel[] { GeneralSettingsCtrl, AudioSettingsCtrl, VideoSettingsCtrl,
                VideoDevicesSettingsCtrl, NetworkSettingsCtrl, TroubleshootingSettingsCtrl };
            foreach (var panel in _panels)
            {
                panel.AccountChangeRequested += OnAccountChangeRequested;
            }
        }

        public void SetDataContext(SettingsViewModel model)
        {
            _settingsModel = model;
            // A fresh AudioDevicesViewModel replaces any earlier one on the model.
            _settingsModel.AudioDevicesSettings = new AudioDevicesViewModel();
            _settingsModel.PropertyChanged += OnSettingsModelChanged;
            this.DataContext = model;
        }

        /// <summary>
        /// Entering the page opens the settings menu.
        /// </summary>
        public void Initialize()
        {
            _settingsModel.ActiveSettings = SettingsType.Main;
        }

        public void Uninitialize()
        {
            UnloadSection();
        }

        private void OnSettingsModelChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "ActiveSettings")
            {
                ShowSection(_settingsModel.ActiveSettings);
            }
        }

        private void OnSectionClicked(object sender, RoutedEventArgs e)
        {
            // The button's Tag must be the exact name of a SettingsType value, or Enum.Parse
            // throws.
            _settingsModel.ActiveSettings = (SettingsType)Enum.Parse(typeof(SettingsType), (string)((Button)sender).Tag);
        }

        private void OnAudioDeviceSelected(object sender, SelectionChangedEventArgs e)
        {
            _settingsModel.AudioDevicesSettings.SaveData();
        }

        private void OnResetToDefaultConfiguration(object sender, RoutedEventArgs e)
        {
            (Application.Current.MainWindow as MainWindow)?.OnResetToDefaultConfiguration();
        }

        /// <summary>
        /// Network is reached from the accounts list, every other section from the menu.
        /// </summary>
        private void OnGoBack(object sender, RoutedEventArgs e)
        {
            _settingsModel.ActiveSettings = _settingsModel.ActiveSettings == SettingsType.Network ? SettingsType.AccountsList : SettingsType.Main;
        }

        private BaseUnifiedSettingsPanel GetPanel(SettingsType section)
        {
            switch (section)
            {
                case SettingsType.General:
                    return GeneralSettingsCtrl;
                case SettingsType.Audio:
                    return AudioSettingsCtrl;
                case SettingsType.Video:
                    return VideoSettingsCtrl;
                case SettingsType.VideoDevices:
                    return VideoDevicesSettingsCtrl;
                case SettingsType.Network:
                    return NetworkSettingsCtrl;
                case SettingsType.Troubleshouting:
                    return TroubleshootingSettingsCtrl;
            }
            // Main, AccountsList and AudioDevices have no panel. Any other value also gives null.
            return null;
        }

        private void ShowSection(SettingsType section)
        {
            // Unloading first means that even showing the same section again releases it before
            // loading it anew.
            UnloadSection();

            MainMenu.Visibility = section == SettingsType.Main ? Visibility.Visible : Visibility.Collapsed;
            BackButton.Visibility = section == SettingsType.Main ? Visibility.Collapsed : Visibility.Visible;
            AccountsMenu.Visibility = section == SettingsType.AccountsList ? Visibility.Visible : Visibility.Collapsed;
            AudioDevicesPanel.Visibility = section == SettingsType.AudioDevices ? Visibility.Visible : Visibility.Collapsed;
            var panel = GetPanel(section);
            foreach (var p in _panels)
            {
                // With a null panel, every panel is collapsed.
                p.Visibility = p == panel ? Visibility.Visible : Visibility.Collapsed;
            }

            // The section is recorded before it is loaded, so the next UnloadSection knows what to
            // release.
            _loadedSection = section;
            panel?.Initialize();
            if (section == SettingsType.AudioDevices)
            {
                _settingsModel.AudioDevicesSettings.Initialize(App.DefaultAccount);
            }
        }

        private void UnloadSection()
        {
            // Resetting to Main afterwards makes a second call do nothing.
            GetPanel(_loadedSection)?.Uninitialize();
            if (_loadedSection == SettingsType.AudioDevices)
            {
                _settingsModel.AudioDevicesSettings.Uninitialize();
            }
            _loadedSection = SettingsType.Main;
        }

        /// <summary>
        /// Network changes are saved (the STUN toggle leaves that to this handler) and applied to
        /// the engine; a changed video policy is applied to the engine. The self view is applied by
        /// its panel.
        /// </summary>
        private void OnAccountChangeRequested(Account account, MenuSettingsUpdateType changeType)
        {
            LOG.Debug($"Settings change requested: {changeType}");
            switch (changeType)
            {
                case MenuSettingsUpdateType.NetworkSettingsChanged:
                    // The account is saved before the networking changes are applied. Change types
                    // other than these two are only logged.
                    ServiceManager.Instance.SaveAccountSettings(account);
                    ServiceManager.Instance.ApplyNetworkingChanges(account);
                    break;
                case MenuSettingsUpdateType.VideoPolicyChanged:
                    ServiceManager.Instance.ApplyMediaSettingsChanges(account);
                    break;
            }
        }
    }
}
