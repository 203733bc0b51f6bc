using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using com.daldator.eqall.windows.ViewModel;

namespace com.daldator.eqall.windows.CustomControls.CallView
{
    /// <summary>
    /// Interaction logic for IncomingCallCtrl.xaml
    /// </summary>
    public partial class IncomingCallCtrl : UserControl
    {
        private CallViewModel _viewModel;

        /// <summary>
        /// A blank CallViewModel is created on first read, so the button handlers never dereference
        /// null. Assigning null makes the next read create a fresh, empty model.
        /// </summary>
        public CallViewModel CallModel { get { if (_viewModel == null) { _viewModel = new CallViewModel(); } return _viewModel; } set { _viewModel = value; } }
        /// <summary>
        /// Constructor
        /// </summary>
        public IncomingCallCtrl()
        {
            InitializeComponent();
            // The control binds to the placeholder model until a call is supplied through
            // SetCallViewModel or OnIncomingCall.
            this.DataContext = CallModel;
        }

        /// <summary>
        /// Set the data context (CallViewModel) for the present control.
        /// </summary>
        /// <param name="viewModel">Model to be set.</param>
        public void SetCallViewModel(CallViewModel viewModel)
        {
            CallModel = viewModel;
            // CallModel is read back rather than using viewModel, so passing null binds a new
            // empty model instead of null.
            this.DataContext = CallModel;
        }

        /// <summary>
        /// Accept Incoming Call
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public void AcceptCall(object sender, RoutedEventArgs e)
        {
            // true accepts with video, and AcceptAudioCall passes false for audio only.
            CallModel.AcceptCall(true);
        }

        /// <summary>
        /// Accept incoming call as audio only
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void AcceptAudioCall(object sender, RoutedEventArgs e)
        {
            CallModel.AcceptCall(false);
        }

        /// <summary>
        /// Decline Incoming Call
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void DeclineCall(object sender, RoutedEventArgs e)
        {
            CallModel.DeclineCall();
        }

        /// <summary>
        /// Subscribe to events on the given model.
        /// </summary>
        /// <param name="model">Model containing the event.</param>
        public void SubscribeForCallsEvents(CallsViewModel model)
        {
            // Each call adds another handler, so repeated subscriptions to the same model stack
            // up. The model's event also holds this control until UnsubscribeFromCallsEvents runs.
            model.OnIncomingCall += OnIncomingCall;
            model.PropertyChanged += OnCallsPropertyChanged;
        }

        /// <summary>
        /// Unsubscribe to the events on the given model.
        /// </summary>
        /// <param name="model">Model containing the event.</param>
        public void UnsubscribeFromCallsEvents(CallsViewModel model)
        {
            model.OnIncomingCall -= OnIncomingCall;
            model.PropertyChanged -= OnCallsPropertyChanged;
        }

        /// <summary>
        /// Event handler for the OnIncomingCall event of CallsViewModel
        /// </summary>
        /// <param name="sender">Object that raised the event</param>
        /// <param name="e">Call event arguments if any</param>
        private void OnIncomingCall(object sender, CallViewModel e)
        {
            // The newest incoming call replaces whatever model the control was showing.
            SetCallViewModel(e);
        }

        /// <summary>
        /// Whenever the incoming view is shown again, the ringing call is the foreground call: after
        /// a newer ringing call ends, the view shows the one that still rings.
        /// </summary>
        private void OnCallsPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            var model = sender as CallsViewModel;
            if (e.PropertyName == "RenderIncomingCall" && model.RenderIncomingCall && model.ForegroundCall != null)
            {
                SetCallViewModel(model.ForegroundCall);
            }
        }
    }
}
