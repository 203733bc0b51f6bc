/*
 * Backs the video settings panel with a VideoPreferencesViewModel, which is its binding context
 * and the value GetViewModel returns. Most handlers follow one pattern. They return while
 * CurrentAccount is null and compare the control's value with the account's stored value. On a
 * difference they copy the value over, save it through SaveAccountSettings and, for the default
 * account, pass the change on by raising an account change request, by applying media settings, or
 * both. The RTCP feedback choice instead goes to the UI_STATE configuration section. Its handler
 * is attached in Initialize and detached in Uninitialize, not in markup.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Controls.Primitives;
using com.daldator.eqall.windows.ViewModel;
using com.daldator.eqall.windows.Enums;
using com.daldator.eqall.windows.Services;
using com.daldator.eqall.core.linphone;

namespace com.daldator.eqall.windows.CustomControls.UnifiedSettings
{
    /// <summary>
    /// Interaction logic for UnifiedSettingsVideoCtrl.xaml
    /// </summary>
    public partial class UnifiedSettingsVideoCtrl : BaseUnifiedSettingsPanel
    {
        public VideoPreferencesViewModel VideoPreferences { get; }

        private System.Windows.Data.CollectionView _codecsView;

        public UnifiedSettingsVideoCtrl()
        {
            // Same ordering as the other panels: the view model is created before
            // InitializeComponent, and DataContext is set after it.
            VideoPreferences = new VideoPreferencesViewModel();
            InitializeComponent();
            DataContext = VideoPreferences;
        }

        public override ISettingsViewModel GetViewModel()
        {
            return VideoPreferences;
        }

        public override void Initialize()
        {
            base.Initialize();
            // Each Initialize needs one matching Uninitialize, because a second subscription would
            // run OnRtcpFeedback twice for each selection.
            RtcpFeedbackComboBox.SelectionChanged += OnRtcpFeedback;
        }

        public override void Uninitialize()
        {
            base.Uninitialize();
            RtcpFeedbackComboBox.SelectionChanged -= OnRtcpFeedback;
        }

        public override void UpdateForMenuSettingChange(MenuSettingsUpdateType menuSetting)
        {
            // With no current account the menu change is ignored, but the checkbox itself is
            // synced from App.DefaultAccount, not from CurrentAccount.
            if (VideoPreferences.CurrentAccount == null)
            {
                return;
            }

            // Only ShowSelfViewMenu is handled here; other menu setting types leave the panel
            // unchanged.
            if (menuSetting == MenuSettingsUpdateType.ShowSelfViewMenu)
            {
                ShowSelfViewCheckBox.IsChecked = App.DefaultAccount.ShowSelfView;
            }
        }

        private void OnAutomaticallyStart(object sender, RoutedEventArgs e)
        {
            System.Console.WriteLine("Automatically Start Video Clicked");

            if (VideoPreferences.CurrentAccount == null)
            {
                return;
            }

            // Equal values mean the click restored the stored setting, so nothing is saved or
            // signalled.
            if (VideoPreferences.AutoStart != VideoPreferences.CurrentAccount.VideoAutomaticallyStart)
            {
                VideoPreferences.CurrentAccount.VideoAutomaticallyStart = VideoPreferences.AutoStart;
                ServiceManager.Instance.SaveAccountSettings(VideoPreferences.CurrentAccount);
                if (VideoPreferences.IsDefault())
                {
                    // Auto-start and auto-accept both report VideoPolicyChanged, so a listener
                    // cannot tell them apart by the type alone.
                    OnAccountChangeRequested(VideoPreferences.CurrentAccount, MenuSettingsUpdateType.VideoPolicyChanged);
                }
            }
        }

        private void OnAutomaticallyAccept(object sender, RoutedEventArgs e)
        {
            System.Console.WriteLine("Automatically Accept Video Clicked");

            if (VideoPreferences.CurrentAccount == null)
            {
                return;
            }

            if (VideoPreferences.AutoAccept != VideoPreferences.CurrentAccount.VideoAutomaticallyAccept)
            {
                VideoPreferences.CurrentAccount.VideoAutomaticallyAccept = VideoPreferences.AutoAccept;
                ServiceManager.Instance.SaveAccountSettings(VideoPreferences.CurrentAccount);
                if (VideoPreferences.IsDefault())
                {
                    OnAccountChangeRequested(VideoPreferences.CurrentAccount, MenuSettingsUpdateType.VideoPolicyChanged);
                }
            }
        }

        private void OnShowSelfView(object sender, RoutedEventArgs e)
        {
            System.Console.WriteLine("Show Self View Clicked");

            if (VideoPreferences.CurrentAccount == null)
            {
                return;
            }

            if (VideoPreferences.ShowSelfView != VideoPreferences.CurrentAccount.ShowSelfView)
            {
                VideoPreferences.CurrentAccount.ShowSelfView = VideoPreferences.ShowSelfView;
                ServiceManager.Instance.SaveAccountSettings(VideoPreferences.CurrentAccount);
                if (VideoPreferences.IsDefault())
                {
                    // For the default account, media settings are applied before the
                    // ShowSelfViewChanged request is raised.
                    ServiceManager.Instance.ApplyMediaSettingsChanges(VideoPreferences.CurrentAccount);
                    OnAccountChangeRequested(VideoPreferences.CurrentAccount, MenuSettingsUpdateType.ShowSelfViewChanged);
                }
            }
        }

        /// <summary>
        /// The state is read from the control and kept on CurrentAccount, which is saved.
        /// </summary>
        private void OnVideoMute(object sender, RoutedEventArgs e)
        {
            if (VideoPreferences.CurrentAccount == null)
            {
                return;
            }

            // Reads the checkbox directly instead of the view model, and an indeterminate (null)
            // state counts as muted.
            bool value = VideoMuteCheckBox.IsChecked ?? true;
            if (value != VideoPreferences.CurrentAccount.VideoMute)
            {
                // Stored and saved for any account, with no account change request and no media
                // apply in this handler.
                VideoPreferences.CurrentAccount.VideoMute = value;
                ServiceManager.Instance.SaveAccountSettings(VideoPreferences.CurrentAccount);
            }
        }

        public void OnPreferredFPS(object sender, RoutedEventArgs args)
        {
            // The typed value reaches the view model before it is compared.
            ((TextBox)sender).GetBindingExpression(TextBox.TextProperty).UpdateSource();
            if (VideoPreferences.CurrentAccount == null)
            {
                return;
            }

            // Any nonzero difference counts as a change. A stored 30 and an entered 15 give |30 −
            // 15| = 15 > 0, while equal values give 0 and nothing happens.
            if (Math.Abs(VideoPreferences.CurrentAccount.PreferredFPS - VideoPreferences.PreferredFPS) > 0f)
            {
                VideoPreferences.CurrentAccount.PreferredFPS = VideoPreferences.PreferredFPS;
                if (VideoPreferences.IsDefault())
                {
                    // For the default account the value is applied to the running core first, then
                    // written to configuration for every account.
                    ServiceManager.Instance.ApplyMediaSettingsChanges(VideoPreferences.CurrentAccount); // Changes in core
                }

                ServiceManager.Instance.SaveAccountSettings(VideoPreferences.CurrentAccount); // Changes in config
            }
        }

        private void OnRtcpFeedback(object sender, RoutedEventArgs e)
        {
            System.Console.WriteLine("RTCP Feedback Selected");
            // The chosen entry's display name becomes the default RTCP feedback value, and the
            // dirty entry is true only when that entry's AVPF mode is ENABLED.
            ServiceManager.Instance.ConfigurationService.Set(core.Model.Configuration.ConfSection.UI_STATE, core.Model.Configuration.ConfEntry.DEFAULT_RTCP_FEEDBACK_VALUE,
                VideoPreferences.PreferredRtcpFeedback.DisplayName);
            ServiceManager.Instance.ConfigurationService.Set(core.Model.Configuration.ConfSection.UI_STATE, core.Model.Configuration.ConfEntry.DEFAULT_RTCP_FEEDBACK_DIRTY,
                VideoPreferences.PreferredRtcpFeedback.AVPF == AVPFMode.ENABLED);
            ServiceManager.Instance.ConfigurationService.SaveConfig();
            // Both entries are saved to configuration before the AVPF change is applied.
            ServiceManager.Instance.ApplyAVPFChanges();
        }

        // Called when PayloadType status changed
        private void OnCodecStatusChanged(object sender, RoutedEventArgs e)
        {
            // The view model decides what to persist, and this handler passes it no codec or state
            // from the event.
            VideoPreferences.SaveCodecChanges();
        }
    }
}
