/*
 * Places nine popups over a call window and opens only those that are asked for and can be seen.
 * The Show methods add or remove a popup in _shownParts and then call Refresh. Refresh recomputes
 * the position and open state of every popup from the margins, the window's position and state,
 * and IsVisible. Refresh also runs when the control is loaded, when its visibility changes, and
 * when the window moves or changes state. Setting a margin moves nothing until the next Refresh. A
 * separate one-second timer counts the call duration into DurationText.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using com.daldator.eqall.core.linphone;

namespace com.daldator.eqall.windows.CustomControls.CallView
{
    /// <summary>
    /// The bars and indicators over the call video. Each part is a popup, because WPF content
    /// cannot draw over the native video window. The margins are offsets from the window's
    /// top-left; a part is open only while it is shown, the overlay is visible and its window is
    /// not minimized.
    /// </summary>
    public partial class CallViewOverlay : UserControl
    {
        /// <summary>
        /// A DispatcherTimer ticks on the UI thread, so the tick handler can write to the text
        /// block directly.
        /// </summary>
        private readonly DispatcherTimer _callTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        /// <summary>
        /// Holds the popups the caller wants shown, whether or not they are open now. A popup stays
        /// in the set while the window is minimized, so Refresh opens it again when the window is
        /// restored.
        /// </summary>
        private readonly HashSet<Popup> _shownParts = new HashSet<Popup>();
        /// <summary>
        /// Found on the first Loaded. While it is null, Place keeps every popup closed.
        /// </summary>
        private Window _window;
        private int _foregroundCallDuration;

        public CallViewOverlay()
        {
            InitializeComponent();
            // The increment goes through the property setter, so the shown time updates on each
            // tick.
            _callTimer.Tick += (sender, e) => ForegroundCallDuration++;
            // Hiding the control closes every popup, and showing it reopens the ones still in
            // _shownParts.
            IsVisibleChanged += (sender, e) => Refresh();
            Loaded += OnLoaded;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Loaded can fire again when the control is added back to a tree; this check keeps the
            // window handlers from being attached twice.
            if (_window != null)
                return;
            _window = Window.GetWindow(this);
            // If the control is not yet in a window, a later Loaded tries again.
            if (_window == null)
                return;
            // The parts sit on the screen, so they follow the window when it moves or is minimized.
            _window.LocationChanged += (s, args) => Refresh();
            _window.StateChanged += (s, args) => Refresh();
            // Opens popups that were shown before the window was known.
            Refresh();
        }

        /// <summary>
        /// Margins are offsets from the window's left and top edges and take effect at the next
        /// Refresh.
        /// </summary>
        public double CommandWindowLeftMargin { get; set; }
        public double CommandWindowTopMargin { get; set; }
        public double NumpadWindowLeftMargin { get; set; }
        public double NumpadWindowTopMargin { get; set; }
        public double CallInfoWindowLeftMargin { get; set; }
        public double CallInfoWindowTopMargin { get; set; }
        public double CallsSwitchWindowLeftMargin { get; set; }
        public double CallsSwitchWindowTopMargin { get; set; }
        public double EncryptionIndicatorWindowLeftMargin { get; set; }
        public double EncryptionIndicatorWindowTopMargin { get; set; }
        public double FullScreenCommandLeftMargin { get; set; }
        public double FullScreenCommandTopMargin { get; set; }
        public double CallInfoButtonWindowLeftMargin { get; set; }
        public double CallInfoButtonWindowTopMargin { get; set; }
        public double NewCallAcceptWindowLeftMargin { get; set; }
        public double NewCallAcceptWindowTopMargin { get; set; }
        public double QualityIndicatorWindowLeftMargin { get; set; }
        public double QualityIndicatorWindowTopMargin { get; set; }

        /// <summary>
        /// DesiredSize is only current after a Measure, so UpdateChildrensLayout must run before
        /// these sizes are read.
        /// </summary>
        public double CommandOverlayWidth { get { return CommandWindow.Child.DesiredSize.Width; } }
        public double CommandOverlayHeight { get { return CommandWindow.Child.DesiredSize.Height; } }
        public double NumpadOverlayWidth { get { return NumpadWindow.Child.DesiredSize.Width; } }
        public double NumpadOverlayHeight { get { return NumpadWindow.Child.DesiredSize.Height; } }
        public double CallInfoOverlayHeight { get { return CallInfoWindow.Child.DesiredSize.Height; } }
        public double EncryptionIndicatorOverlayWidth { get { return EncryptionIndicatorWindow.Child.DesiredSize.Width; } }
        public double EncryptionIndicatorOverlayHeight { get { return EncryptionIndicatorWindow.Child.DesiredSize.Height; } }
        public double FullScreenCommandOverlayWidth { get { return FullScreenCommandWindow.Child.DesiredSize.Width; } }
        public double FullScreenCommandOverlayHeight { get { return FullScreenCommandWindow.Child.DesiredSize.Height; } }
        public double CallInfoButtonOverlayWidth { get { return CallInfoButtonWindow.Child.DesiredSize.Width; } }
        public double NewCallAcceptOverlayWidth { get { return NewCallAcceptWindow.Child.DesiredSize.Width; } }
        public double NewCallAcceptOverlayHeight { get { return NewCallAcceptWindow.Child.DesiredSize.Height; } }
        public double QualityIndicatorOverlayHeight { get { return QualityIndicatorWindow.Child.DesiredSize.Height; } }

        /// <summary>
        /// A new array is built on each read. A popup added here must also get a Place call and
        /// margins in Refresh.
        /// </summary>
        private IEnumerable<Popup> Parts
        {
            get
            {
                return new[] { CommandWindow, NumpadWindow, CallInfoWindow, CallsSwitchWindow, EncryptionIndicatorWindow,
                               FullScreenCommandWindow, CallInfoButtonWindow, NewCallAcceptWindow, QualityIndicatorWindow };
            }
        }

        /// <summary>
        /// Measures the content of every part, so the overlay sizes are current; with remeasure the
        /// earlier measurements are dropped first.
        /// </summary>
        public void UpdateChildrensLayout(bool remeasure)
        {
            foreach (Popup part in Parts)
            {
                // WPF skips Measure when the earlier result is still valid and the size limit is
                // unchanged; invalidating first forces a fresh measurement.
                if (remeasure)
                    part.Child.InvalidateMeasure();
                // An unlimited size lets each content report its natural size.
                part.Child.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            }
        }

        /// <summary>
        /// Moves every part to its margins and opens or closes it.
        /// </summary>
        public void Refresh()
        {
            Place(CommandWindow, CommandWindowLeftMargin, CommandWindowTopMargin);
            Place(NumpadWindow, NumpadWindowLeftMargin, NumpadWindowTopMargin);
            Place(CallInfoWindow, CallInfoWindowLeftMargin, CallInfoWindowTopMargin);
            Place(CallsSwitchWindow, CallsSwitchWindowLeftMargin, CallsSwitchWindowTopMargin);
            Place(EncryptionIndicatorWindow, EncryptionIndicatorWindowLeftMargin, EncryptionIndicatorWindowTopMargin);
            Place(FullScreenCommandWindow, FullScreenCommandLeftMargin, FullScreenCommandTopMargin);
            Place(CallInfoButtonWindow, CallInfoButtonWindowLeftMargin, CallInfoButtonWindowTopMargin);
            Place(NewCallAcceptWindow, NewCallAcceptWindowLeftMargin, NewCallAcceptWindowTopMargin);
            Place(QualityIndicatorWindow, QualityIndicatorWindowLeftMargin, QualityIndicatorWindowTopMargin);
        }

        private void Place(Popup part, double leftMargin, double topMargin)
        {
            // All four conditions must hold. Example: a shown popup closes when the window is
            // minimized, and the StateChanged handler reopens it on restore.
            bool open = _shownParts.Contains(part) && IsVisible && _window != null && _window.WindowState != WindowState.Minimized;
            if (open)
            {
                // Example: with the window's Left at 100 and a left margin of 20, the offset
                // becomes 120. Closed popups keep their old offsets.
                part.HorizontalOffset = _window.Left + leftMargin;
                part.VerticalOffset = _window.Top + topMargin;
            }
            part.IsOpen = open;
        }

        private void Show(Popup part, bool show)
        {
            if (show)
                _shownParts.Add(part);
            else
                _shownParts.Remove(part);
            // Refresh redoes all nine popups, not only the one changed here.
            Refresh();
        }

        public void ShowCommandBar(bool show) { Show(CommandWindow, show); }
        public void ShowNumpadWindow(bool show) { Show(NumpadWindow, show); }
        public void ShowCallInfoWindow(bool show) { Show(CallInfoWindow, show); }
        public void ShowCallsSwitchWindow(bool show) { Show(CallsSwitchWindow, show); }
        public void ShowEncryptionIndicatorWindow(bool show) { Show(EncryptionIndicatorWindow, show); }
        public void ShowFullScreenCommandWindow(bool show) { Show(FullScreenCommandWindow, show); }
        public void ShowCallInfoButton(bool show) { Show(CallInfoButtonWindow, show); }
        public void ShowNewCallAcceptWindow(bool show) { Show(NewCallAcceptWindow, show); }
        public void ShowQualityIndicatorWindow(bool show) { Show(QualityIndicatorWindow, show); }

        public void SetCallerInfo(string callerInfo)
        {
            CallerInfoText.Text = callerInfo;
        }

        public void SetCallState(string callState)
        {
            CallStateText.Text = callState;
        }

        /// <summary>
        /// Seconds shown in the call info; the call timer adds one a second.
        /// </summary>
        public int ForegroundCallDuration
        {
            get { return _foregroundCallDuration; }
            set
            {
                _foregroundCallDuration = value;
                // Example: 3725 seconds shows as "01:02:05".
                DurationText.Text = TimeSpan.FromSeconds(value).ToString(@"hh\:mm\:ss");
            }
        }

        /// <summary>
        /// Calling this again resets the count to the given value; it does not start a second
        /// timer, because there is only one.
        /// </summary>
        public void StartCallTimer(int seconds)
        {
            ForegroundCallDuration = seconds;
            _callTimer.Start();
        }

        public void StopCallTimer()
        {
            // The last value stays on screen after the timer stops.
            _callTimer.Stop();
        }

        public void UpdateQualityIndicator(QualityIndicator quality)
        {
            // Shows the enum name. For the shared values 3 and 5, the name is whichever one .NET
            // picks.
            QualityText.Text = "Quality: " + quality;
        }

        public void UpdateEncryptionIndicator(MediaEncryption encryption)
        {
            // Shows the enum name, for example "Encryption: SRTP".
            EncryptionText.Text = "Encryption: " + encryption;
        }
    }
}
