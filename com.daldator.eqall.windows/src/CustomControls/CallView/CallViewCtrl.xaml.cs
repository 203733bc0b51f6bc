using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using com.daldator.eqall.core.Model;
using com.daldator.eqall.windows.Services;
using com.daldator.eqall.windows.Utilities;
using com.daldator.eqall.windows.ViewModel;

namespace com.daldator.eqall.windows.CustomControls.CallView
{
    /// <summary>
    /// The call video with its overlay: the remote video surface, the command bar (camera, camera
    /// switch, microphone), the call info and the quality and encryption indicators.
    /// </summary>
    public partial class CallViewCtrl : UserControl
    {
        /// <summary>
        /// The command bar hides after this long without keyboard or mouse input.
        /// </summary>
        private static readonly TimeSpan InactivityTimeout = TimeSpan.FromSeconds(5);
        private readonly DispatcherTimer _inactivityTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        private DateTime _lastActivity;

        public event Action<bool> FullScreenOnToggled;
        public event Action SwitchSelfVideoRequested;

        public CallViewCtrl()
        {
            InitializeComponent();
            _inactivityTimer.Tick += OnInactivityTick;
            ctrlOverlay.CameraButton.Click += OnCameraClick;
            ctrlOverlay.SwitchCameraButton.Click += (sender, e) => SwitchSelfVideoRequested?.Invoke();
            ctrlOverlay.MuteButton.Click += OnMuteClick;
            ctrlOverlay.FullScreenButton.Click += OnFullScreenClick;
            ctrlOverlay.CallInfoButton.Click += (sender, e) => SetCallInfoVisible(!ctrlOverlay.CallInfoWindow.IsOpen);
        }

        public CallViewModel CallModel { get; set; }

        public void SetCallViewModel(CallViewModel callViewModel)
        {
            CallModel = callViewModel;
            if (callViewModel == null)
                _inactivityTimer.Stop();
            else
                UpdateControls();
        }

        /// <summary>
        /// The camera and microphone toggles follow the call on view.
        /// </summary>
        public void UpdateControls()
        {
            UpdateVideoSettingsIfOpen(CallModel);
            UpdateMuteSettingsIfOpen(CallModel);
        }

        public void UpdateVideoSettingsIfOpen(CallViewModel callViewModel)
        {
            if (callViewModel == null || !callViewModel.Equals(CallModel))
                return;
            ctrlOverlay.CameraButton.IsChecked = callViewModel.IsVideoOn;
        }

        public void UpdateMuteSettingsIfOpen(CallViewModel callViewModel)
        {
            if (callViewModel == null || !callViewModel.Equals(CallModel))
                return;
            ctrlOverlay.MuteButton.IsChecked = callViewModel.IsMuteOn;
        }

        /// <summary>
        /// Runs once a second: quality and encryption of the call on view, and the toggles, which
        /// may change after the state event that updated them.
        /// </summary>
        public void UpdateCallParams()
        {
            if (CallModel == null)
                return;
            ctrlOverlay.UpdateQualityIndicator(CallModel.CallQuality);
            ctrlOverlay.UpdateEncryptionIndicator(CallModel.EncryptionInUse);
            UpdateControls();
        }

        public void EnableCallStreamModifiers(bool enable)
        {
            ctrlOverlay.CameraButton.IsEnabled = enable;
            ctrlOverlay.SwitchCameraButton.IsEnabled = enable;
            ctrlOverlay.MuteButton.IsEnabled = enable;
        }

        public void RestartInactivityDetectionTimer()
        {
            _lastActivity = DateTime.Now;
            _inactivityTimer.Start();
        }

        private void OnInactivityTick(object sender, EventArgs e)
        {
            if (CallModel == null)
            {
                _inactivityTimer.Stop();
                return;
            }
            // Input is read system-wide, because mouse moves over the native video window do not
            // reach WPF.
            TimeSpan idle = IdleTimeDetector.GetIdleTimeInfo().IdleTime;
            TimeSpan sinceRestart = DateTime.Now - _lastActivity;
            ctrlOverlay.ShowCommandBar((idle < sinceRestart ? idle : sinceRestart) < InactivityTimeout);
        }

        /// <summary>
        /// The camera of the line's calls follows its video mute setting. The engine reports the
        /// change back through the calls model, which sets the toggle again.
        /// </summary>
        private void OnCameraClick(object sender, RoutedEventArgs e)
        {
            Account account = CallModel?.ActiveCall?.Account;
            if (account == null)
                return;
            account.VideoMute = ctrlOverlay.CameraButton.IsChecked != true;
            ServiceManager.Instance.SaveAccountSettings(account);
            ServiceManager.Instance.ApplyMediaSettingsChanges(account);
        }

        private void OnMuteClick(object sender, RoutedEventArgs e)
        {
            if (CallModel == null)
                return;
            CallModel.IsMuteOn = ctrlOverlay.MuteButton.IsChecked == true;
            CallModel.MuteCall(CallModel.IsMuteOn);
        }

        /// <summary>
        /// The video window drops its border only in full screen.
        /// </summary>
        private void OnFullScreenClick(object sender, RoutedEventArgs e)
        {
            FullScreenOnToggled?.Invoke(Window.GetWindow(this)?.WindowStyle != WindowStyle.None);
        }

        public void ExitFullScreen()
        {
            FullScreenOnToggled?.Invoke(false);
        }

        public void SetCallInfoVisible(bool show)
        {
            ctrlOverlay.ShowCallInfoWindow(show);
        }
    }
}
