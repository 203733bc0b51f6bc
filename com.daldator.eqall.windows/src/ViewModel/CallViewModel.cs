using System;
using System.IO;
using System.Timers;
using System.Windows.Media;
using com.daldator.eqall.core.linphone;
using com.daldator.eqall.windows.Args;
using com.daldator.eqall.windows.Services;
using CallState = com.daldator.eqall.core.Model.CallState;
using Call = com.daldator.eqall.core.Model.Call;

namespace com.daldator.eqall.windows.ViewModel
{
    /// <summary>
    /// One call as the views show it. It is created on the engine's thread, so the constructor
    /// builds no UI objects; the connecting timer is a System.Timers.Timer started by OnTrying.
    /// </summary>
    public class CallViewModel : ViewModelBase, IDisposable
    {
        static readonly log4net.ILog LOG = log4net.LogManager.GetLogger(typeof(CallViewModel));
        /// <summary>
        /// In milliseconds: 30 seconds after OnTrying, CallConnectingTimeout is raised, unless
        /// ringing, early media, connecting, closing or Dispose comes first.
        /// </summary>
        private const int CONNECTING_TIMEOUT = 30000;

        private readonly core.Interfaces.ILinphoneService _linphoneService;
        private System.Timers.Timer _connectingTimer;
        /// <summary>
        /// Set at creation, so Duration includes the time before answer until OnConnected resets
        /// it.
        /// </summary>
        private DateTime _startTime = DateTime.Now;
        // Held as object so the class does not need the WPF imaging types until Avatar is read.
        private object _avatar;
        private bool _isDefaultAvatar = true;
        private string _displayName;
        private string _accountName;
        private string _remoteNumber;
        private CallState _callState = CallState.Initial;
        private bool _showRingingTimer;
        private string _errorMessage = string.Empty;
        private MediaEncryption _encryptionInUse = MediaEncryption.None;
        private QualityIndicator _callQuality = QualityIndicator.Unknown;
        private string _audioCodec;
        private string _videoCodec;
        private double _uploadBw;
        private double _downloadBw;
        private double _receiveLossRate;
        private double _sendLossRate;
        private double _rxJitterSize;
        private bool _isVideoOn;
        private bool _isMuteOn;
        private bool _isSpeakerOn;
        private bool _isRecordingOn;
        private bool _isNumpadOn;
        private bool _displayKeypad;
        private bool _isCallOnHold;
        private bool _isBlindTransferOn;
        private bool _isForeground;
        private bool _isInConference;
        private bool _isConferenceOn;

        public event EventHandler<CallEventArgs> OnDeclineCall;
        public event EventHandler<AcceptCallEventArgs> OnAcceptCall;
        public event EventHandler OnCallTerminated;
        public event EventHandler OnAttendedTransfer;
        public event EventHandler CallConnectingTimeout;

        /// <summary>
        /// A model without a call; accepting or declining it does nothing.
        /// </summary>
        public CallViewModel()
        {
        }

        public CallViewModel(core.Interfaces.ILinphoneService linphoneService, Call call)
        {
            _linphoneService = linphoneService;
            ActiveCall = call;
        }

        public Call ActiveCall { get; }

        public ImageSource Avatar
        {
            get { return _avatar as ImageSource; }
            set { _avatar = value; OnPropertyChanged("Avatar"); }
        }

        public bool IsDefaultAvatar
        {
            get { return _isDefaultAvatar; }
            set { _isDefaultAvatar = value; OnPropertyChanged("IsDefaultAvatar"); }
        }

        public string DisplayName
        {
            get { return _displayName; }
            set { _displayName = value; OnPropertyChanged("DisplayName"); }
        }

        public string AccountName
        {
            get { return _accountName; }
            set { _accountName = value; OnPropertyChanged("AccountName"); }
        }

        public string RemoteNumber
        {
            get { return _remoteNumber; }
            set { _remoteNumber = value; OnPropertyChanged("RemoteNumber"); }
        }

        public CallState CallState
        {
            get { return _callState; }
            set
            {
                _callState = value;
                // DisplayCallState and AllowMuteMicrophone are derived from CallState, so their
                // change is raised here too.
                OnPropertyChanged("CallState");
                OnPropertyChanged("DisplayCallState");
                OnPropertyChanged("AllowMuteMicrophone");
            }
        }

        /// <summary>
        /// Seconds since the call came in or went out, and since it was answered once it is
        /// connected. It is worked out when read, so re-reading it makes it tick.
        /// </summary>
        public int Duration
        {
            // Truncated toward zero: 61.9 seconds reads as 61.
            get { return (int)(DateTime.Now - _startTime).TotalSeconds; }
        }

        public bool ShowRingingTimer
        {
            get { return _showRingingTimer; }
            set { _showRingingTimer = value; OnPropertyChanged("ShowRingingTimer"); }
        }

        /// <summary>
        /// The state text is shown instead of the running call while the media is not flowing.
        /// </summary>
        public bool DisplayCallState
        {
            get { return CallState != CallState.StreamsRunning; }
        }

        public string ErrorMessage
        {
            get { return _errorMessage; }
            set { _errorMessage = value; OnPropertyChanged("ErrorMessage"); }
        }

        public bool DisplayEncryptionIcon
        {
            get { return EncryptionInUse != MediaEncryption.None; }
        }

        public bool AllowMuteMicrophone
        {
            get { return CallState == CallState.StreamsRunning; }
        }

        public MediaEncryption EncryptionInUse
        {
            get { return _encryptionInUse; }
            set
            {
                _encryptionInUse = value;
                OnPropertyChanged("EncryptionInUse");
                // DisplayEncryptionIcon is derived from this value.
                OnPropertyChanged("DisplayEncryptionIcon");
            }
        }

        public bool DisplayCallQuality
        {
            get { return CallQuality != QualityIndicator.Unknown; }
        }

        public QualityIndicator CallQuality
        {
            get { return _callQuality; }
            set
            {
                _callQuality = value;
                OnPropertyChanged("CallQuality");
                // DisplayCallQuality is derived from this value.
                OnPropertyChanged("DisplayCallQuality");
            }
        }

        public string AudioCodec
        {
            get { return _audioCodec; }
            set { _audioCodec = value; OnPropertyChanged("AudioCodec"); }
        }

        public string VideoCodec
        {
            get { return _videoCodec; }
            set { _videoCodec = value; OnPropertyChanged("VideoCodec"); }
        }

        public double UploadBw
        {
            get { return _uploadBw; }
            set { _uploadBw = value; OnPropertyChanged("UploadBw"); }
        }

        public double DownloadBw
        {
            get { return _downloadBw; }
            set { _downloadBw = value; OnPropertyChanged("DownloadBw"); }
        }

        public double ReceiveLossRate
        {
            get { return _receiveLossRate; }
            set { _receiveLossRate = value; OnPropertyChanged("ReceiveLossRate"); }
        }

        public double SendLossRate
        {
            get { return _sendLossRate; }
            set { _sendLossRate = value; OnPropertyChanged("SendLossRate"); }
        }

        public double RxJitterSize
        {
            get { return _rxJitterSize; }
            set { _rxJitterSize = value; OnPropertyChanged("RxJitterSize"); }
        }

        public bool IsVideoOn
        {
            get { return _isVideoOn; }
            set { _isVideoOn = value; OnPropertyChanged("IsVideoOn"); }
        }

        public bool SavedIsVideoOn { get; set; }

        public bool IsMuteOn
        {
            get { return _isMuteOn; }
            set { _isMuteOn = value; OnPropertyChanged("IsMuteOn"); }
        }

        /// <summary>
        /// True while the speaker of this call is muted.
        /// </summary>
        public bool IsSpeakerOn
        {
            get { return _isSpeakerOn; }
            set { _isSpeakerOn = value; OnPropertyChanged("IsSpeakerOn"); }
        }

        public bool IsRecordingOn
        {
            get { return _isRecordingOn; }
            set { _isRecordingOn = value; OnPropertyChanged("IsRecordingOn"); }
        }

        /// <summary>
        /// A new file in the recordings folder for each recording, named after the remote party
        /// and the time it starts.
        /// </summary>
        public string RecordedFile
        {
            get
            {
                // Worked out on each read with the current time, so reads in different seconds
                // give different paths; read it once per recording. A null RemoteNumber leaves the
                // name starting with "_".
                return Path.Combine(ServiceManager.Instance.CallRecordingsPath,
                    string.Format("{0}_{1:yyyyMMdd_HHmmss}.wav", RemoteNumber, DateTime.Now));
            }
        }

        public bool IsNumpadOn
        {
            get { return _isNumpadOn; }
            set { _isNumpadOn = value; OnPropertyChanged("IsNumpadOn"); }
        }

        public bool DisplayKeypad
        {
            get { return _displayKeypad; }
            set { _displayKeypad = value; OnPropertyChanged("DisplayKeypad"); }
        }

        public bool IsCallInfoOn { get; private set; }

        public bool IsCallOnHold
        {
            get { return _isCallOnHold; }
            set { _isCallOnHold = value; OnPropertyChanged("IsCallOnHold"); }
        }

        public bool IsBlindTransferOn
        {
            get { return _isBlindTransferOn; }
            set { _isBlindTransferOn = value; OnPropertyChanged("IsBlindTransferOn"); }
        }

        public bool IsForeground
        {
            get { return _isForeground; }
            set { _isForeground = value; OnPropertyChanged("IsForeground"); }
        }

        public bool IsInConference
        {
            get { return _isInConference; }
            set { _isInConference = value; OnPropertyChanged("IsInConference"); }
        }

        public bool IsConferenceOn
        {
            get { return _isConferenceOn; }
            set { _isConferenceOn = value; OnPropertyChanged("IsConferenceOn"); }
        }

        /// <summary>
        /// Transfers the foreground call to this call.
        /// </summary>
        public ActionCommand AttendedTransferCommand
        {
            // Each read builds a new command. Its second lambda is false for a model made without
            // a call.
            get { return new ActionCommand(o => OnAttendedTransfer?.Invoke(this, EventArgs.Empty), o => ActiveCall != null); }
        }

        public ActionCommand EndCallCommand
        {
            get { return new ActionCommand(o => OnCallTerminated?.Invoke(this, EventArgs.Empty), o => ActiveCall != null); }
        }

        public void AcceptCall(bool withVideo)
        {
            // A model without a call ignores accept and decline.
            if (ActiveCall == null)
                return;
            OnAcceptCall?.Invoke(this, new AcceptCallEventArgs(ActiveCall.NativeCall, withVideo));
        }

        public void DeclineCall()
        {
            if (ActiveCall == null)
                return;
            OnDeclineCall?.Invoke(this, new TerminateCallEventArgs(ActiveCall.NativeCall, "Declined"));
        }

        public void MuteCall(bool mute)
        {
            // Precondition: the model was built with a service and a call. The parameterless
            // constructor sets neither.
            _linphoneService.MuteCall(ActiveCall.NativeCall, mute);
        }

        /// <summary>
        /// The call rings in (InProgress). An auto-answer call is accepted at once, audio only.
        /// </summary>
        public void OnIncomingCall(bool autoAnswer)
        {
            // The state is set before any auto-answer, so OnAcceptCall handlers see InProgress.
            CallState = CallState.InProgress;
            ShowRingingTimer = true;
            if (autoAnswer)
            {
                AcceptCall(false);
            }
        }

        /// <summary>
        /// An outgoing call that gets no answer from the network within the timeout raises
        /// CallConnectingTimeout.
        /// </summary>
        public void OnTrying()
        {
            CallState = CallState.OutgoingInit;
            // A repeated OnTrying replaces the earlier timer instead of leaving two running.
            StopConnectingTimer();
            // AutoReset false makes it fire once. Elapsed runs on a thread-pool thread, so
            // CallConnectingTimeout handlers do not run on the UI thread.
            _connectingTimer = new System.Timers.Timer(CONNECTING_TIMEOUT) { AutoReset = false };
            _connectingTimer.Elapsed += OnConnectingTimeout;
            _connectingTimer.Start();
        }

        public void OnRinging()
        {
            // Ringing is an answer from the network, so the timeout no longer applies.
            StopConnectingTimer();
            CallState = CallState.OutgoingRinging;
            ShowRingingTimer = true;
        }

        public void OnEarlyMedia()
        {
            StopConnectingTimer();
            CallState = CallState.OutgoingEarlyMedia;
        }

        /// <summary>
        /// The duration counts from here on.
        /// </summary>
        public void OnConnected()
        {
            StopConnectingTimer();
            // Reset before Duration is raised, so the shown time restarts at 0 on answer.
            _startTime = DateTime.Now;
            ShowRingingTimer = false;
            CallState = CallState.Connected;
            OnPropertyChanged("Duration");
        }

        public void OnStreamRunning()
        {
            CallState = CallState.StreamsRunning;
        }

        public void OnLocalPaused()
        {
            CallState = CallState.Paused;
        }

        public void OnRemotePaused()
        {
            CallState = CallState.OutgoingPaused;
        }

        public void OnResumed()
        {
            CallState = CallState.Resuming;
        }

        /// <summary>
        /// Puts the call in its closed state: Declined, End or Error. A failed or declined call
        /// shows its message. waitToRemove is cleared for a call that was closed already, so it is
        /// not queued for removal a second time.
        /// </summary>
        public void OnClosed(ref bool waitToRemove, string message, int sipErrorCode, bool declined = false)
        {
            StopConnectingTimer();
            // A call closed twice keeps its first outcome. Clearing waitToRemove tells the caller
            // not to queue the removal again.
            if (CallState == CallState.End || CallState == CallState.Declined || CallState == CallState.Error)
            {
                waitToRemove = false;
                return;
            }

            if (declined || waitToRemove)
            {
                // Example: "Not found" with code 404 gives "Not found (404)", and with code 0 or
                // less only "Not found". A plain end leaves ErrorMessage as it was.
                ErrorMessage = sipErrorCode > 0 ? string.Format("{0} ({1})", message, sipErrorCode) : message;
            }
            // declined takes precedence over waitToRemove. When neither is set, the call ends as
            // End.
            CallState = declined ? CallState.Declined : (waitToRemove ? CallState.Error : CallState.End);
        }

        public void UpdateCallTimer()
        {
            // Duration is computed when read, so calling this periodically makes the bound display
            // advance.
            OnPropertyChanged("Duration");
        }

        public void Dispose()
        {
            // Stops a pending connecting timer when the model is disposed before the call connects
            // or closes.
            StopConnectingTimer();
        }

        private void OnConnectingTimeout(object sender, ElapsedEventArgs e)
        {
            LOG.Info("Call connecting timeout for " + RemoteNumber);
            CallConnectingTimeout?.Invoke(this, EventArgs.Empty);
        }

        private void StopConnectingTimer()
        {
            if (_connectingTimer != null)
            {
                _connectingTimer.Stop();
                _connectingTimer.Dispose();
                // Cleared so that repeated calls do nothing.
                _connectingTimer = null;
            }
        }
    }
}
