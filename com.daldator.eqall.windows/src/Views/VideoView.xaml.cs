/*
 * Runs the call window that hosts the call control ctrlCall. It shows the video and overlay panels
 * for the call that is attached to it, and switches between a 605x605 windowed layout and full
 * screen. Call events from CallsViewModel, and the engine's Updating state, reach handlers that
 * attach the CallViewModel to ctrlCall and then set video handles, self view and overlay
 * visibility. Most handlers do no display work while the window is hidden. Overlay placement is
 * computed in RearrangeUICallView from the call view's top-left corner and size, and both of these
 * depend on _mainViewModel.IsInCallFullScreen. _mainViewModel must be set, either by the
 * constructor that takes a view model or directly, before layout, key or call-state handling runs,
 * because those paths read it without a null check.
 */
using System;
using System.ComponentModel;

using com.daldator.eqall.core.Events;
using com.daldator.eqall.core.Interfaces;
using com.daldator.eqall.core.Model;
using com.daldator.eqall.core.linphone;
using com.daldator.eqall.video;

using com.daldator.eqall.windows.Events;
using com.daldator.eqall.windows.Args;
using com.daldator.eqall.windows.CustomControls.CallView;
using com.daldator.eqall.windows.Model;
using com.daldator.eqall.windows.Services;
using com.daldator.eqall.windows.ViewModel;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;

using winForms = System.Windows.Forms;
using Call = com.daldator.eqall.core.Model.Call;


namespace com.daldator.eqall.windows.Views
{
    /// <summary>
    /// Interaction logic for VideoView.xaml
    /// </summary>
    public partial class VideoView : ECallWindow, ICallSubscriber
    {
        /// <summary>
        /// Starts at 350x700. OnFullScreenToggled and RearrangeUICallView overwrite it with the
        /// most recently applied call view size.
        /// </summary>
        private Size CombinedUICallViewSize = new Size(350, 700);
        public MainControllerViewModel _mainViewModel;
        /// <summary>
        /// Window position saved when entering full screen and restored when leaving it.
        /// </summary>
        private Point _lastWindowPosition;

        public VideoView() : base(ECallWindowType.REMOTE_VIDEO_VIEW)
        {
            InitializeComponent();
            IsVisibleChanged += OnVisibilityChanged;
        }

        /// <summary>
        /// The call handlers skip display work while the window is hidden, so showing it replays
        /// the connected and streams-running steps for the attached call once the layout is done.
        /// </summary>
        private void OnVisibilityChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (!IsVisible || ctrlCall.CallModel == null)
                return;

            // Loaded priority delays the replay until layout has run, so ActualHeight and the
            // screen positions read during overlay placement are current. Visibility and the
            // attached call are checked again because either may change before the callback runs.
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, (Action)(() =>
            {
                if (!IsVisible || ctrlCall.CallModel == null)
                    return;
                // OnConnected runs first to set caller info and start the timer. OnStreamsRunning
                // then routes video and enables the stream controls.
                OnConnected(this, ctrlCall.CallModel);
                OnStreamsRunning(this, ctrlCall.CallModel);
            }));
        }

        /// <summary>
        /// Chains to the parameterless constructor so InitializeComponent and the visibility hook
        /// are in place before the view model is stored.
        /// </summary>
        public VideoView(MainControllerViewModel vm)
            : this()
        {
            this._mainViewModel = vm;
        }

        /// <summary>
        /// Returns the call view's top-left corner in the coordinates used for overlay margins. In
        /// windowed mode it maps ctrlCall's origin to the screen and back into this window, then
        /// adds the caption height to Y and 8 to X for the resize border. In full screen it returns
        /// (0,0). It also calls UpdateChildrensLayout(false) before returning.
        /// </summary>
        Point CallViewTopLeft()
        {
            Point ptCallViewUL = new Point(0, 0);
            int borderPadding = 0;
            if (!_mainViewModel.IsInCallFullScreen)
            {
                ptCallViewUL = this.ctrlCall.PointToScreen(new Point(0, 0));
                ptCallViewUL = this.PointFromScreen(ptCallViewUL);
                ptCallViewUL.Y += SystemParameters.CaptionHeight;    // accounting windows title bar
                borderPadding = 8;                                  // Resize border area
            }
            ptCallViewUL.X += borderPadding;
            ctrlCall.ctrlOverlay.UpdateChildrensLayout(false);
            return ptCallViewUL;
        }

        internal void OnFullScreenToggled(bool switch_on)
        {
            // An unchanged state makes the call a no-op, so OnCallTerminated can request windowed
            // mode even when the window is not in full screen.
            if (_mainViewModel.IsInCallFullScreen == switch_on)
                return;
            // The flag is set before GetCallViewSize so the size matches the new mode: screen
            // bounds in full screen, 605x605 otherwise.
            _mainViewModel.IsInCallFullScreen = switch_on;

            this.WindowState = WindowState.Normal;
            Size newCallViewSize = GetCallViewSize();
            if (switch_on)
            {
                // The monitor is found from the window handle, so full screen covers the screen
                // the window is currently on.
                winForms.Screen screen = winForms.Screen.FromHandle(new WindowInteropHelper(this).Handle);
                this._lastWindowPosition.X = this.Left;
                this._lastWindowPosition.Y = this.Top;

                // NaN lets the layout grid stretch to the full-screen window instead of keeping
                // its windowed 605 height.
                this.LayoutGrid.Height = Double.NaN;

                this.ResizeMode = ResizeMode.NoResize;
                this.SizeToContent = SizeToContent.Manual;
                this.WindowStyle = WindowStyle.None;

                // The maximums are raised before Height and Width are set, so the earlier windowed
                // MaxHeight of 650 does not clamp the full-screen size.
                this.MaxHeight = newCallViewSize.Height;
                this.MaxWidth = newCallViewSize.Width;
                this.Height = newCallViewSize.Height;
                this.Width = newCallViewSize.Width;

                // Screen bounds are in device pixels; the window is placed in device-independent units.
                var fromDevice = PresentationSource.FromVisual(this).CompositionTarget.TransformFromDevice;
                // Example: a monitor whose left edge is at 1920 device pixels, at 150% scaling,
                // gives M11 = 1/1.5, so Left = 1280.
                this.Left = screen.Bounds.Left * fromDevice.M11;
                this.Top = screen.Bounds.Top * fromDevice.M22;

                CombinedUICallViewSize.Height = this.Height;
                CombinedUICallViewSize.Width = this.Width;
            }
            else
            {
                this.WindowStyle = WindowStyle.SingleBorderWindow;

                // Caps the windowed height at 650 while the grid below is fixed at 605. The window
                // then sizes itself to its content.
                this.MaxHeight = 650;
                this.MaxWidth = Double.PositiveInfinity;

                CombinedUICallViewSize.Width = newCallViewSize.Width;
                CombinedUICallViewSize.Height = newCallViewSize.Height;

                this.SizeToContent = SizeToContent.WidthAndHeight;
                this.WindowState = WindowState.Normal;
                this.ResizeMode = ResizeMode.CanMinimize;

                // Returns to the position saved when full screen was entered.
                this.Left = this._lastWindowPosition.X;
                this.Top = this._lastWindowPosition.Y;

                this.LayoutGrid.Height = 605;

                ctrlCall.UpdateControls();
            }

            // Both branches finish by re-placing the overlays for the new size and bringing the
            // window to the front.
            RearrangeUICallView(newCallViewSize);
            this.Activate();
        }

        /// <summary>
        /// Positions every overlay panel relative to the call view's top-left point. Centred panels
        /// use X + (width - panelWidth) / 2; for example, width 605 and panel width 305 give X +
        /// 150. Right-side panels use X + width - 20 - panelWidth and stack downward: encryption at
        /// Y + 20, then full-screen command 30 below it, then the call-info button 30 below that.
        /// Heights come from ctrlCall.ActualHeight, the last laid-out height, not from the
        /// requested size.
        /// </summary>
        void RearrangeUICallView(Size callViewDimensions)
        {
            Point ptCallViewUL = CallViewTopLeft();

            try
            {
                CombinedUICallViewSize = callViewDimensions;
                ctrlCall.ctrlOverlay.UpdateChildrensLayout(true);
                ctrlCall.Width = callViewDimensions.Width;
                ctrlCall.ctrlOverlay.Width = callViewDimensions.Width;
                ctrlCall.ctrlOverlay.Height = callViewDimensions.Height;
                
                ctrlCall.ctrlOverlay.CommandWindowLeftMargin = ptCallViewUL.X + (callViewDimensions.Width - ctrlCall.ctrlOverlay.CommandOverlayWidth) / 2;
                // Puts the command bar's bottom edge 50 units above the bottom of ctrlCall.
                ctrlCall.ctrlOverlay.CommandWindowTopMargin = ptCallViewUL.Y + ((ctrlCall.ActualHeight - 50) - ctrlCall.ctrlOverlay.CommandOverlayHeight);

                ctrlCall.ctrlOverlay.NumpadWindowLeftMargin = ptCallViewUL.X + (callViewDimensions.Width - ctrlCall.ctrlOverlay.NumpadOverlayWidth) / 2;

                ctrlCall.ctrlOverlay.CallInfoWindowLeftMargin = ptCallViewUL.X + 10;
                ctrlCall.ctrlOverlay.CallInfoWindowTopMargin = ptCallViewUL.Y + 20;

                ctrlCall.ctrlOverlay.CallsSwitchWindowLeftMargin = ptCallViewUL.X + 10;
                // Places the calls-switch panel 15 units below the bottom of the call-info panel.
                ctrlCall.ctrlOverlay.CallsSwitchWindowTopMargin = ctrlCall.ctrlOverlay.CallInfoWindowTopMargin + ctrlCall.ctrlOverlay.CallInfoOverlayHeight + 15;

                ctrlCall.ctrlOverlay.EncryptionIndicatorWindowLeftMargin = ptCallViewUL.X + callViewDimensions.Width - 20 - ctrlCall.ctrlOverlay.EncryptionIndicatorOverlayWidth;
                ctrlCall.ctrlOverlay.EncryptionIndicatorWindowTopMargin = ptCallViewUL.Y + 20;

                ctrlCall.ctrlOverlay.FullScreenCommandTopMargin = ctrlCall.ctrlOverlay.EncryptionIndicatorWindowTopMargin + ctrlCall.ctrlOverlay.EncryptionIndicatorOverlayHeight + 30;
                ctrlCall.ctrlOverlay.FullScreenCommandLeftMargin = ptCallViewUL.X + callViewDimensions.Width - 20 - ctrlCall.ctrlOverlay.FullScreenCommandOverlayWidth;

                ctrlCall.ctrlOverlay.CallInfoButtonWindowTopMargin = ctrlCall.ctrlOverlay.FullScreenCommandTopMargin + ctrlCall.ctrlOverlay.FullScreenCommandOverlayHeight + 30;
                ctrlCall.ctrlOverlay.CallInfoButtonWindowLeftMargin = ptCallViewUL.X + callViewDimensions.Width - 20 - ctrlCall.ctrlOverlay.CallInfoButtonOverlayWidth;

                ctrlCall.ctrlOverlay.NewCallAcceptWindowLeftMargin = ptCallViewUL.X + (callViewDimensions.Width - ctrlCall.ctrlOverlay.NewCallAcceptOverlayWidth) / 2;
                ctrlCall.ctrlOverlay.NewCallAcceptWindowTopMargin = ptCallViewUL.Y + (ctrlCall.ActualHeight - ctrlCall.ctrlOverlay.NewCallAcceptOverlayHeight) / 2;

                ctrlCall.ctrlOverlay.QualityIndicatorWindowLeftMargin = ptCallViewUL.X + 20;
                // Puts the quality indicator's bottom edge 20 units above the bottom of ctrlCall.
                ctrlCall.ctrlOverlay.QualityIndicatorWindowTopMargin = ptCallViewUL.Y + ((ctrlCall.ActualHeight - 20) - ctrlCall.ctrlOverlay.QualityIndicatorOverlayHeight);

                ctrlCall.ctrlOverlay.ShowQualityIndicatorWindow(false);
                ctrlCall.ctrlOverlay.Refresh();

                // Places the numpad directly above the command bar. For example, a command bar top
                // of 450 and a numpad height of 200 give 250.
                ctrlCall.ctrlOverlay.NumpadWindowTopMargin = ctrlCall.ctrlOverlay.CommandWindowTopMargin - ctrlCall.ctrlOverlay.NumpadOverlayHeight;

                // The quality indicator is shown again only when a call is attached, that call is
                // not waiting to be accepted, and the window is not minimized.
                if (ctrlCall.CallModel != null &&
                    ctrlCall.CallModel.CallState != CallState.NewCallWait )
                {
                    ctrlCall.ctrlOverlay.ShowQualityIndicatorWindow(this.WindowState != WindowState.Minimized);
                }

                ctrlCall.ctrlOverlay.ShowEncryptionIndicatorWindow(false);
                ctrlCall.ctrlOverlay.Refresh();

                // With no call attached, the encryption indicator stays hidden.
                if (ctrlCall.CallModel == null)
                {
                    return;
                }

                // Shows the encryption indicator only for states other than NewCallWait, Idle and
                // LocalCall.
                if ( ctrlCall.CallModel.CallState != CallState.NewCallWait &&
                    ctrlCall.CallModel.CallState != CallState.Idle && 
                    ctrlCall.CallModel.CallState != CallState.LocalCall)
                {
                    ctrlCall.ctrlOverlay.ShowEncryptionIndicatorWindow(this.WindowState != WindowState.Minimized);
                    ctrlCall.ctrlOverlay.Refresh();
                }
            }
            catch (Exception ex)
            {
                // Errors are written to the console and not rethrown, so any margins set before
                // the failure stay in effect.
                Console.WriteLine("RearrangeUICallView: " + ex);
            }
        }

        private void OnStreamsRunning(object sender, CallViewModel callViewModel)
        {
            // The view model is attached even while the window is hidden, so OnVisibilityChanged
            // has a call to replay later.
            ctrlCall.SetCallViewModel(callViewModel);

            if (!IsVisible)
                return;

            ctrlCall.EnableCallStreamModifiers(true);
            if (callViewModel.ActiveCall.IsVideoCall)
            {
                // Remote video and self preview both go to the same native video control handle.
                // For an audio call both handles are cleared and self view is turned off.
                ServiceManager.Instance.LinphoneService.SetVideoCallWindowHandle(ctrlCall.ctrlVideo.GetVideoControlPtr, false);
                ServiceManager.Instance.LinphoneService.SetVideoPreviewWindowHandle(ctrlCall.ctrlVideo.GetVideoControlPtr, false);
                ServiceManager.Instance.LinphoneService.EnableSelfView(true);
                
                ctrlCall.ctrlVideo.Visibility = System.Windows.Visibility.Visible;
            }
            else
            {
                ServiceManager.Instance.LinphoneService.SetVideoCallWindowHandle(IntPtr.Zero, true);
                ServiceManager.Instance.LinphoneService.SetVideoPreviewWindowHandle(IntPtr.Zero, true);
                ServiceManager.Instance.LinphoneService.EnableSelfView(false);
            }

            // Showing the overlays also re-runs overlay placement for the current size.
            ShowCallOverlayWindow(true);
            ctrlCall.ctrlOverlay.SetCallState("Connected");
            ctrlCall.UpdateControls();
            ctrlCall.ctrlOverlay.ForegroundCallDuration = callViewModel.Duration;
            ctrlCall.RestartInactivityDetectionTimer();
            ctrlCall.UpdateVideoSettingsIfOpen(callViewModel);
        }

        private void OnConnected(object sender, CallViewModel callViewModel)
        {   
            // The view model is attached before the visibility check for the same reason as in
            // OnStreamsRunning.
            ctrlCall.SetCallViewModel(callViewModel);

            if (!IsVisible)
                return;

            ShowCallOverlayWindow(true);
            ctrlCall.ctrlOverlay.SetCallerInfo(callViewModel.DisplayName);

            ctrlCall.ctrlOverlay.SetCallState("Connected");
            ctrlCall.ctrlOverlay.ForegroundCallDuration = callViewModel.Duration;
            // The timer starts from the call's existing duration, so a replay continues the count
            // instead of restarting at zero.
            ctrlCall.ctrlOverlay.StartCallTimer(ctrlCall.ctrlOverlay.ForegroundCallDuration);
            ctrlCall.ctrlVideo.DrawCameraImage = false;
            ctrlCall.RestartInactivityDetectionTimer();
            ctrlCall.UpdateVideoSettingsIfOpen(callViewModel);
            ctrlCall.UpdateMuteSettingsIfOpen(callViewModel);
            // Stream controls are enabled here only for outgoing calls. OnStreamsRunning enables
            // them later for every call.
            ctrlCall.EnableCallStreamModifiers(callViewModel.ActiveCall.NativeCall.Dir == CallDir.Outgoing);
        }

        internal void StopCallTimer()
        {
            this.ctrlCall.ctrlOverlay.StopCallTimer();
        }

        /// <summary>
        /// Ignores events for any call other than the one attached, compared with Equals.
        /// </summary>
        private void OnRemotePaused(object sender, CallViewModel callViewModel)
        {
            if (!IsVisible)
                return;

            if (!callViewModel.Equals(ctrlCall.CallModel))
                return;

            // IsVisible is already true at this point, so this shows the overlays.
            ShowCallOverlayWindow(IsVisible);
            ctrlCall.ctrlOverlay.SetCallerInfo(callViewModel.DisplayName);
            ctrlCall.ctrlOverlay.SetCallState("On Hold");
            ctrlCall.UpdateControls();
            ctrlCall.RestartInactivityDetectionTimer();
        }

        private void OnResumed(object sender, CallViewModel callViewModel)
        {
            if (!IsVisible)
                return;

            if (!callViewModel.Equals(ctrlCall.CallModel))
                return;

            ShowCallOverlayWindow(IsVisible);
            ctrlCall.ctrlOverlay.SetCallerInfo(callViewModel.DisplayName);
            ctrlCall.ctrlOverlay.SetCallState("Connected");
            ctrlCall.UpdateControls();
            ctrlCall.ctrlVideo.DrawCameraImage = false;
            // For a video call, the remote stream is sent to the video control again after the
            // hold ends.
            if (callViewModel.ActiveCall.IsVideoCall)
            {
                ServiceManager.Instance.LinphoneService.SetVideoCallWindowHandle(ctrlCall.ctrlVideo.GetVideoControlPtr, false);
                ctrlCall.ctrlVideo.Visibility = System.Windows.Visibility.Visible;
            }
            ctrlCall.RestartInactivityDetectionTimer();
        }

        /// <summary>
        /// Clears the attached call only when the window is visible. OnCallTerminated detaches the
        /// view model separately in every case.
        /// </summary>
        private void OnCallClosed(CallViewModel callViewModel)
        {
            if (!IsVisible)
                return;

            ctrlCall.ctrlOverlay.StopCallTimer();
            ShowCallOverlayWindow(false);
            ctrlCall.CallModel = null;
        }

        private void OnUpdated(object sender, CallViewModel callViewModel)
        {
            if (!IsVisible)
                return;

            ILinphoneService linphoneService = ServiceManager.Instance.LinphoneService;
            // Video handles are set here only for video calls. Audio calls keep whatever handles
            // were set before.
            if (callViewModel.ActiveCall.IsVideoCall)
            {
                ctrlCall.ctrlVideo.Visibility = System.Windows.Visibility.Visible;
                ServiceManager.Instance.LinphoneService.SetVideoCallWindowHandle(ctrlCall.ctrlVideo.GetVideoControlPtr, false);
                ServiceManager.Instance.LinphoneService.SetVideoPreviewWindowHandle(ctrlCall.ctrlVideo.GetVideoControlPtr, false);
            }

            ShowCallOverlayWindow(IsVisible);
            ctrlCall.UpdateControls();
            ctrlCall.RestartInactivityDetectionTimer();

            // Self view follows the default account's setting after the remote update.
            linphoneService.EnableSelfView(App.DefaultAccount.ShowSelfView);
        }

        /// <summary>
        /// Reached only through OnCallStateChanged, for a local update of a call the calls model
        /// knows about.
        /// </summary>
        private void OnUpdating(object sender, CallViewModel callViewModel)
        {
            if (!IsVisible)
                return;

            ILinphoneService linphoneService = ServiceManager.Instance.LinphoneService;
            if (callViewModel.ActiveCall.IsVideoCall)
            {
                // Ensure preview is enabled, if video is enabled.
                linphoneService.EnableSelfView(App.DefaultAccount.ShowSelfView);
                ctrlCall.ctrlVideo.Visibility = System.Windows.Visibility.Visible;
            }
            else
            {
                // For an audio call the video control is collapsed and both native handles are
                // cleared before self view is turned off.
                ctrlCall.ctrlVideo.Visibility = System.Windows.Visibility.Collapsed;
                ServiceManager.Instance.LinphoneService.SetVideoCallWindowHandle(IntPtr.Zero, true);
                ServiceManager.Instance.LinphoneService.SetVideoPreviewWindowHandle(IntPtr.Zero, true);

                // Disable preview locally, if remote enabled video while call running but disabled locally.
                linphoneService.EnableSelfView(false);

            }

            ctrlCall.EnableCallStreamModifiers(true);
            ShowCallOverlayWindow(true);
            ctrlCall.UpdateControls();
            ctrlCall.RestartInactivityDetectionTimer();
        }

        private void OnLocalPaused(object sender, CallViewModel callViewModel)
        {
            if (!IsVisible)
                return;
        }

        private void VideoView_OnLoaded(object sender, RoutedEventArgs e)
        {
            // Routes the call control's full-screen requests to OnFullScreenToggled.
            ctrlCall.FullScreenOnToggled += this.OnFullScreenToggled;
        }

        void OnKeypadClicked(object sender, KeyPadEventArgs e)
        {
            if (!this.IsVisible)
                return;

            ILinphoneService linphoneService = ServiceManager.Instance.LinphoneService;

            // The tone is played locally even when no call is attached. The DTMF digit is sent
            // only to an attached call.
            linphoneService.PlayDtmf((char)e.Key, 250);
            if(ctrlCall.CallModel != null)
                linphoneService.SendDtmf(ctrlCall.CallModel.ActiveCall, (char)e.Key);
        }


        internal void UpdateQualityIndicator(QualityIndicator callQuality)
        {
            if (!IsVisible)
                return;

            ctrlCall.ctrlOverlay.UpdateQualityIndicator(callQuality);
            ctrlCall.ctrlOverlay.ShowQualityIndicatorWindow(this.WindowState != WindowState.Minimized);
        }

        void OnCallQualityChanged(object sender, QualityIndicator callQuality)
        {
            if (!IsVisible)
                return;

            // With no attached call, or an Unknown quality, both indicators are hidden.
            if ( ctrlCall.CallModel == null ||
                callQuality == QualityIndicator.Unknown)
            {
                ctrlCall.ctrlOverlay.ShowQualityIndicatorWindow(false);
                ctrlCall.ctrlOverlay.ShowEncryptionIndicatorWindow(false);
                return;
            }

            ctrlCall.ctrlOverlay.UpdateQualityIndicator(callQuality);
            ctrlCall.ctrlOverlay.ShowQualityIndicatorWindow(this.WindowState != WindowState.Minimized);
            // The encryption indicator is refreshed together with quality, using the attached
            // call's EncryptionInUse.
            UpdateEncryptionIndicator(ctrlCall.CallModel.EncryptionInUse);
        }

        void UpdateEncryptionIndicator(MediaEncryption encryption)
        {
            if (!IsVisible)
                return;

            ctrlCall.ctrlOverlay.UpdateEncryptionIndicator(encryption);
            ctrlCall.ctrlOverlay.ShowEncryptionIndicatorWindow(this.WindowState != WindowState.Minimized);
        }

        public void OnAppKeyUp(object sender, KeyEventArgs e)
        {
            if (!IsVisible)
                return;

            // Escape leaves full screen only while full screen is on. Otherwise it does nothing.
            if (e.Key == Key.Escape && _mainViewModel.IsInCallFullScreen)
            {
                this.ctrlCall.ExitFullScreen();
            }
        }

        internal void OnCallInfoVisibilityChanged(bool bShow)
        {
            ctrlCall?.SetCallInfoVisible(bShow);
        }
        
        /// <summary>
        /// Returns 605x605 in windowed mode, or the monitor size in device-independent units in
        /// full screen. Example: 2560x1440 at 125% scaling gives 2048x1152.
        /// </summary>
        Size GetCallViewSize()
        {
            Size newCallViewSize = new Size(605, 605);
            if (_mainViewModel.IsInCallFullScreen)
            {
                winForms.Screen screen = winForms.Screen.FromHandle(new WindowInteropHelper(this).Handle);
                var fromDevice = PresentationSource.FromVisual(this).CompositionTarget.TransformFromDevice;
                newCallViewSize.Width = screen.Bounds.Width * fromDevice.M11;
                newCallViewSize.Height = screen.Bounds.Height * fromDevice.M22;
            }
            return newCallViewSize;
        }

        internal void ShowCallOverlayWindow(bool bShow)
        {
            if (!this.IsVisible)
                return;

            // A minimized window always takes the hide path, whatever is requested.
            bShow &= (this.WindowState != WindowState.Minimized);
            if (bShow)
            {
                // Overlays are re-placed before they are shown so they match the current size.
                RearrangeUICallView(GetCallViewSize());
            }

            ctrlCall.ctrlOverlay.ShowCommandBar(bShow);
            ctrlCall.ctrlOverlay.ShowCallInfoButton(bShow);
            // The numpad is hidden on both paths; it only appears when opened separately.
            ctrlCall.ctrlOverlay.ShowNumpadWindow(false);     
            ctrlCall.ctrlOverlay.ShowCallInfoWindow(bShow);
            ctrlCall.ctrlOverlay.ShowQualityIndicatorWindow(bShow);
            ctrlCall.ctrlOverlay.ShowEncryptionIndicatorWindow(bShow);
            ctrlCall.ctrlOverlay.ShowFullScreenCommandWindow(bShow);

            if(!bShow)
            {
                // Hidden, not Collapsed, keeps the video control's layout space while it is not
                // drawn.
                this.ctrlCall.ctrlVideo.Visibility = System.Windows.Visibility.Hidden;
                this.ctrlCall.ctrlOverlay.ShowNewCallAcceptWindow(false);
                this.ctrlCall.ctrlOverlay.ShowCallsSwitchWindow(false);
                this.ctrlCall.ctrlOverlay.ShowQualityIndicatorWindow(false);
                this.ctrlCall.ctrlOverlay.ShowEncryptionIndicatorWindow(false);
                this.ctrlCall.ctrlOverlay.ShowFullScreenCommandWindow(false);
                this.ctrlCall.ctrlOverlay.ShowCallInfoButton(false);
            }
        }

        #region ICallSubscriber Members

        /// <summary>
        /// Raised on the engine's thread. The calls model has no event for a local update
        /// (Updating), so that state is taken here.
        /// </summary>
        public void OnCallStateChanged(Call call)
        {
            // Only the Updating state is handled here. Other states arrive through the
            // CallsViewModel events.
            if (call == null || call.CallState != CallState.Updating)
                return;

            // The engine raises this on its own thread, so the work is marshalled to the UI
            // dispatcher. Calls the model does not track are ignored.
            ServiceManager.Instance.Dispatcher.BeginInvoke((Action)(() =>
            {
                CallViewModel callViewModel = _mainViewModel.CallsModel.FindCallViewModel(call);
                if (callViewModel != null)
                    OnUpdating(this, callViewModel);
            }));
        }

        /// <summary>
        /// Each handler added here is removed in UnsubscribeFromCallsEvents, except the engine's
        /// CallStateChangedEvent.
        /// </summary>
        public void SubscribeForCallsEvents(CallsViewModel callsModel)
        {
            callsModel.OnCallConnected += OnConnected;
            callsModel.OnCallStreamsRunning += OnStreamsRunning;
            callsModel.OnCallRemotePaused += OnRemotePaused;
            callsModel.OnCallResumed += OnResumed;
            callsModel.OnCallRemoteUpdated += OnUpdated;
            callsModel.OnCallLocalPaused += OnLocalPaused;
            callsModel.OnCallTransferred += OnCallTransferred;
            callsModel.OnCallTerminated += OnCallTerminated;
            callsModel.AudioVideoSettingsUpdated += AudioVideoSettingsUpdated;
            callsModel.CallTimerElapsed += OnCallTimerElapsed;
            // Self-video switch requests from the call control go straight to the calls model.
            ctrlCall.SwitchSelfVideoRequested += callsModel.SwitchSelfVideo;
            // MainWindow.UninitializeMainWindow removes it again.
            ServiceManager.Instance.LinphoneService.CallStateChangedEvent += OnCallStateChanged;
        }

        void AudioVideoSettingsUpdated(object sender, CallViewModel e)
        {
            if (IsVisible)
                ctrlCall.UpdateVideoSettingsIfOpen(e);
        }


        public void UnsubscribeFromCallsEvents(CallsViewModel callsModel)
        {
            callsModel.OnCallConnected -= OnConnected;
            callsModel.OnCallStreamsRunning -= OnStreamsRunning;
            callsModel.OnCallRemotePaused -= OnRemotePaused;
            callsModel.OnCallResumed -= OnResumed;
            callsModel.OnCallRemoteUpdated -= OnUpdated;
            callsModel.OnCallLocalPaused -= OnLocalPaused;
            callsModel.OnCallTransferred -= OnCallTransferred;
            callsModel.OnCallTerminated -= OnCallTerminated;
            callsModel.AudioVideoSettingsUpdated -= AudioVideoSettingsUpdated;
            callsModel.CallTimerElapsed -= OnCallTimerElapsed;
            ctrlCall.SwitchSelfVideoRequested -= callsModel.SwitchSelfVideo;
        }

        private void OnCallStreamsRunning(object sender, CallViewModel e)
        {
            ctrlCall.SetCallViewModel(e);
        }

        private void OnCallLocalPaused(object sender, CallViewModel e)
        {
        }

        private void OnCallTransferred(object sender, CallViewModel e)
        {
        }

        /// <summary>
        /// Closes the view state first, which only happens when visible. It then stops the timer
        /// and leaves full screen whether or not the window is visible, so the next call starts
        /// windowed at the saved position. The view model is detached last.
        /// </summary>
        private void OnCallTerminated(object sender, CallViewModel e)
        {
            OnCallClosed(e);

            StopCallTimer();

            ShowCallOverlayWindow(false);
            OnFullScreenToggled(false); // Switch Off call view full screen mode.

            ctrlCall.SetCallViewModel(null);
        }

        #endregion

        private void OnCallTimerElapsed(object sender, EventArgs e)
        {
            // The attached call's parameters are refreshed on each timer tick only while the
            // window is visible.
            if (!IsVisible)
                return;

            ctrlCall.UpdateCallParams();
        }

        private void OnClosing(object sender, CancelEventArgs e)
        {
            // Closing hides the window instead of destroying it, so subscriptions and the control
            // stay alive, unless destroying windows is allowed.
            if (App.AllowDestroyWindows)
                return;

            e.Cancel = true;
            this.Hide();
        }
    }

}
