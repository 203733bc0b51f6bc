/*
 * Settings panel for audio preferences that binds its XAML to an AudioPreferencesViewModel and
 * pushes mute toggles into the current account. Each mute handler copies the view model's value
 * onto the account only when the two differ. It applies media changes when IsDefault() returns
 * true, then saves the account settings. Codec status changes are saved through the view model's
 * SaveData instead.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Resources;
using MahApps.Metro.Controls;
using System;
using Microsoft.Win32.SafeHandles;
using com.daldator.eqall.windows.CustomControls.CallView;
using com.daldator.eqall.windows.Services;
using com.daldator.eqall.windows.ViewModel;

namespace com.daldator.eqall.windows.CustomControls.UnifiedSettings
{
    /// <summary>
    /// UnifiedSettingsAudioCtrl
    /// </summary>
    public partial class UnifiedSettingsAudioCtrl : BaseUnifiedSettingsPanel
    {
        public CallViewCtrl CallControl;

        public AudioPreferencesViewModel AudioPreferences { get; }

        public UnifiedSettingsAudioCtrl()
        {
            AudioPreferences = new AudioPreferencesViewModel();
            InitializeComponent();
            // Set after InitializeComponent, so the elements built from XAML inherit the view
            // model as their binding source.
            DataContext = AudioPreferences;
        }

        public override ISettingsViewModel GetViewModel()
        {
            return AudioPreferences;
        }

        private void OnMuteMicrophone(object sender, RoutedEventArgs e)
        {
            // Nothing happens without an account, or when the value already matches, so repeated
            // events cause no extra save.
            if (AudioPreferences.CurrentAccount != null)
                if (AudioPreferences.MuteMicrophone != AudioPreferences.CurrentAccount.MuteMicrophone)
                {
                    AudioPreferences.CurrentAccount.MuteMicrophone = AudioPreferences.MuteMicrophone;
                    // Media settings are applied only when IsDefault() holds, but the account is
                    // saved either way.
                    if (AudioPreferences.IsDefault())
                    {
                        ServiceManager.Instance.ApplyMediaSettingsChanges(AudioPreferences.CurrentAccount);
                    }
                    ServiceManager.Instance.SaveAccountSettings(AudioPreferences.CurrentAccount);
                }
        }

        private void OnMuteSpeaker(object sender, RoutedEventArgs e)
        {
            if (AudioPreferences.CurrentAccount != null)
                if (AudioPreferences.MuteSpeaker != AudioPreferences.CurrentAccount.MuteSpeaker)
                {
                    AudioPreferences.CurrentAccount.MuteSpeaker = AudioPreferences.MuteSpeaker;
                    if (AudioPreferences.IsDefault())
                    {
                        ServiceManager.Instance.ApplyMediaSettingsChanges(AudioPreferences.CurrentAccount);
                    }
                    ServiceManager.Instance.SaveAccountSettings(AudioPreferences.CurrentAccount);
                }
        }

        private void OnCodecStatusChanged(object sender, RoutedEventArgs e)
        {
            System.Console.WriteLine("OnStatusChanged");
            // Codec changes are saved through the view model rather than through the account save
            // used by the mute handlers.
            AudioPreferences.SaveData();
        }
    }
}
