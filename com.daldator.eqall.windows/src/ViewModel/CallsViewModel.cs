/*
 * Tracks every call the linphone service reports, wrapping each in a CallViewModel kept in
 * _callsList, and exposes the foreground call's properties to the call views. Core events (call
 * state, hold, camera mute, statistics, conference start and end, errors) can arrive off the UI
 * thread, so each handler first re-posts itself to ServiceManager's dispatcher before touching
 * state. On each state change, OnCallStateChanged finds or creates the call's view model, moves
 * the foreground role, and sets the three Render flags that choose between the incoming view, the
 * active view and a popup. Ended calls are removed at once; declined and failed calls are queued
 * and removed one per DeferredHideOnError tick. When the last call goes, the one-second call timer
 * stops and CallViewDestroyed fires.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Timers;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using com.daldator.eqall.core.Events;
using com.daldator.eqall.core.Model.Configuration;
using com.daldator.eqall.core.Services;
using com.daldator.eqall.windows.Enums;
using com.daldator.eqall.core.linphone;
using com.daldator.eqall.windows.Args;
using com.daldator.eqall.windows.CustomControls.CallView;
using com.daldator.eqall.windows.Interfaces;
using com.daldator.eqall.windows.Model;
using com.daldator.eqall.windows.Services;
using com.daldator.eqall.windows.Utilities;
using LinphoneObject = com.daldator.eqall.core.linphone.LinphoneObject;
using CallState = com.daldator.eqall.core.Model.CallState;
using Call = com.daldator.eqall.core.Model.Call;

namespace com.daldator.eqall.windows.ViewModel
{
    public class CallsViewModel : ViewModelBase, ISubscribeEvents
    {
        /// <summary>
        /// One logger shared by every instance; state changes are logged with the native call id so
        /// traces can be matched across calls.
        /// </summary>
        static readonly log4net.ILog LOG = log4net.LogManager.GetLogger(typeof (CallsViewModel));
        /// <summary>
        /// Assigned only by the two-argument constructor, so SubscribeForEvents, the commands and
        /// FindOrCreateCallModel need an instance built that way. Some operations below go through
        /// ServiceManager.Instance.LinphoneService instead of this field.
        /// </summary>
        private readonly core.Interfaces.ILinphoneService _linphoneService;
        /// <summary>
        /// Milliseconds (3000 = 3 s) that a declined or failed call stays listed before
        /// DeferredHideOnError removes it; also the deferred timer's interval.
        /// </summary>
        private const int DECLINE_WAIT_TIMEOUT = 3000;
        /// <summary>
        /// Guards errorCallQueue and the starting and stopping of deferredHideTimer, which the
        /// Declined and Error handlers and DeferredHideOnError all touch.
        /// </summary>
        private readonly object deferredLock = new object();
        /// <summary>
        /// FIFO of declined or failed calls waiting for removal. Each timer tick dequeues exactly
        /// one, so three calls queued together leave at about 3 s, 6 s and 9 s.
        /// </summary>
        private Queue<CallViewModel> errorCallQueue = new Queue<CallViewModel>();         
        /// <summary>
        /// Backing fields for the three Render properties; the public getters combine them, so the
        /// raw field and the bound value can differ while the popup is shown.
        /// </summary>
        private bool _renderIncomingCall;
        private bool _renderActiveCall;
        private bool _renderActiveCallPopup;        
        /// <summary>
        /// A System.Timers.Timer with a 1-second interval whose Elapsed runs on a pool thread.
        /// FindOrCreateCallModel starts it with the first call, RemoveCallViewModel stops it when
        /// the list empties, and UnsubscribeEvents disposes it and sets it to null.
        /// </summary>
        private System.Timers.Timer timerCall;
        /// <summary>
        /// Backing field for ForegroundCall. The state handlers clear the old call's IsForeground
        /// flag before marking the new one, so the field and the flags stay in step.
        /// </summary>
        private CallViewModel _foregroundCall;
        /// <summary>
        /// Filtered view over Participants, built once in the constructor; FilterParticipant
        /// decides which items appear.
        /// </summary>
        private ICollectionView _participantsView = null;
        private ObservableCollection<ParticipantItem> _participantsList = null;
        /// <summary>
        /// Command bar visibility, driven by the Connected, OutgoingInit and StreamsRunning
        /// handlers and by StartConferenceAction.
        /// </summary>
        private bool _showCommandBar;
        private bool _isVideoWindowOn;
        /// <summary>
        /// A DispatcherTimer, so its Tick runs on the UI thread; the interval is set again each
        /// time it is started.
        /// </summary>
        private readonly DispatcherTimer deferredHideTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(DECLINE_WAIT_TIMEOUT) };
        /// <summary>
        /// Every call currently tracked, in the order it was created. Code here locks on this list
        /// before reading or changing it, because stats and timer work can reach it from other
        /// threads.
        /// </summary>
        private List<CallViewModel> _callsList = new List<CallViewModel>();
        /// <summary>
        /// Used by InitializeContact to turn a remote username into an avatar and display name.
        /// </summary>
        private ContactsViewModel _contactsModel;
        /// <summary>
        /// Holds the conference between ConferenceStarted and ConferenceEnded.
        /// </summary>
        private Conference _mainConference = null;

        /// <summary>
        /// Carries the new visibility of the video window; false is sent when the last call is
        /// removed or a conference starts.
        /// </summary>
        public event EventHandler<bool> VideoWindowToggled;
        /// <summary>
        /// Raised by SendMessageAction with the foreground call's remote number as the receiver.
        /// </summary>
        public event EventHandler<StartChatEventArgs> StartChatRequest;

        /// <summary>
        /// Occurs when a new call received
        /// </summary>
        public event EventHandler<CallViewModel> OnIncomingCall;
        /// <summary>
        /// Occurs when a call starts trying
        /// </summary>
        public event EventHandler<CallViewModel> OnCallTrying;
        /// <summary>
        /// Occurs when a call starts ringing
        /// </summary>
        public event EventHandler<CallViewModel> OnCallRinging;
        /// <summary>
        /// Occurs when a call is connected
        /// </summary>
        public event EventHandler<CallViewModel> OnCallConnected;
        /// <summary>
        /// Occurst when a call media streams are running
        /// </summary>
        public event EventHandler<CallViewModel> OnCallStreamsRunning;
        /// <summary>
        /// Occurs when a call is paused by local party
        /// </summary>
        public event EventHandler<CallViewModel> OnCallLocalPaused;
        /// <summary>
        /// Occurs when a call is paused by a remote party
        /// </summary>
        public event EventHandler<CallViewModel> OnCallRemotePaused;
        /// <summary>
        /// Occurs when a call is updated by a remote party
        /// </summary>
        public event EventHandler<CallViewModel> OnCallRemoteUpdated;
        /// <summary>
        /// Occurs when a call is resumed by local party
        /// </summary>
        public event EventHandler<CallViewModel> OnCallResumed;
        /// <summary>
        /// Ocrurs when a call ha been transferred by local party
        /// </summary>
        public event EventHandler<CallViewModel> OnCallTransferred;
        /// <summary>
        /// Occurs when a call has been accepted by local party
        /// </summary>
        public event EventHandler<CallViewModel> OnCallAccepted;
        /// <summary>
        /// Occurs when a call has been declined by local party
        /// </summary>
        public event EventHandler<CallViewModel> OnCallDeclined;
        /// <summary>
        /// Occurs when a call has been terminated
        /// </summary>
        public event EventHandler<CallViewModel> OnCallTerminated;
        /// <summary>
        /// Occurs when a call has failed
        /// </summary>
        public event EventHandler<CallViewModel> OnCallFailed;
        /// <summary>
        /// Occurs when audio or video settings have been updated
        /// </summary>
        public event EventHandler<CallViewModel> AudioVideoSettingsUpdated;
        
        /// <summary>
        /// Raised when the call UI should be torn down: when RemoveCallViewModel empties the list,
        /// when the deferred error queue empties, when an ended call was the last one, or from
        /// DestroyCall while no deferred removal is pending.
        /// </summary>
        public event EventHandler CallViewDestroyed;

        /// <summary>
        /// Carries the view to navigate to: ActiveCallView on accept and on outgoing ringing,
        /// Dialpad for add-call and transfer.
        /// </summary>
        public event EventHandler<NavigationType> ViewActivated;
        /// <summary>
        /// Raised once a second after Duration and every participant's timer have been refreshed on
        /// the UI thread.
        /// </summary>
        public event EventHandler CallTimerElapsed;
        /// <summary>
        /// The sender is the foreground call at that moment and can be null; Transfer is sent when
        /// a blind transfer starts, Direct when the view is restored or the last call is removed.
        /// </summary>
        public event EventHandler<DialpadCallType> DialCallTypeChanged;

        /// <summary>
        /// Builds both timers and the participants view but starts neither timer; the call timer
        /// starts only when a call model is created.
        /// </summary>
        public CallsViewModel()
        {            
            // 1000 ms, so each Elapsed moves the displayed durations on by one second.
            timerCall = new System.Timers.Timer { Interval = 1000 };
            timerCall.Elapsed += new ElapsedEventHandler(OnUpdateCallTimer);
            // Each tick removes one queued declined or failed call.
            deferredHideTimer.Tick += DeferredHideOnError;

            // Setup UI List of participants
            _participantsView = CollectionViewSource.GetDefaultView(Participants);
            // The filter runs again on every Refresh, which UpdateParticipants calls after
            // rebuilding the list.
            _participantsView.Filter = FilterParticipant;
        }

        /// <summary>
        /// Chains to the parameterless constructor first, so timers and the participants view exist
        /// before the service and contacts model are stored.
        /// </summary>
        public CallsViewModel(core.Interfaces.ILinphoneService linphoneSvc, ContactsViewModel contactsModel)
            : this()
        {            
            _linphoneService = linphoneSvc;
            _contactsModel = contactsModel;            
        }

        //"wisely" expose only some of the foreground call's properties...
        public CallViewModel ForegroundCall
        {
            get
            {
                return _foregroundCall;
            }

            // Raises a change notification for the property itself and for each facade property
            // named below, so bindings re-read them from the new call. There is no equality check:
            // assigning the same call raises them all again. A new facade property needs its name
            // added here and in OnCallPropertyChanged to refresh.
            set
            {
                _foregroundCall = value;
                OnPropertyChanged("ForegroundCall");
                OnPropertyChanged("DisplayName");
                OnPropertyChanged("Avatar");
                OnPropertyChanged("DisplayEncryptionIcon");
                OnPropertyChanged("AllowMuteMicrophone");
                OnPropertyChanged("EncryptionInUse");
                OnPropertyChanged("DisplayCallQuality");
                OnPropertyChanged("CallState");
                OnPropertyChanged("AccountName");
                OnPropertyChanged("RemoteNumber");
                OnPropertyChanged("Duration");
                OnPropertyChanged("ShowRingingTimer");
                OnPropertyChanged("DisplayCallState");
                OnPropertyChanged("ErrorMessage");
                OnPropertyChanged("IsVideoOn");
                OnPropertyChanged("IsMuteOn");
                OnPropertyChanged("IsSpeakerOn");
                OnPropertyChanged("IsNumpadOn");
                OnPropertyChanged("IsCallInfoOn");
                OnPropertyChanged("IsCallOnHold");
                OnPropertyChanged("DisplayKeypad");
                OnPropertyChanged("IsBlindTransferOn");
                OnPropertyChanged("CallQuality");
                OnPropertyChanged("IsDefaultAvatar");
                OnPropertyChanged("IsRecordingOn");
            }
        }

        /// <summary>
        /// Each facade getter reads the foreground call and falls back to a neutral value when
        /// there is none: null avatar, false flags, empty strings, zero numbers, CallState.Initial,
        /// no encryption, unknown quality.
        /// </summary>
        public ImageSource Avatar
        {
            get
            {
                return ForegroundCall?.Avatar;
            }
        }

        public bool DisplayEncryptionIcon
        {
            get
            {
                return ForegroundCall?.DisplayEncryptionIcon ?? false;
            }
        }

        public bool AllowMuteMicrophone
        {
            get
            {
                // Also false for a service call, whose remote number starts with "*" (see
                // NotServiceCall), even if the call itself allows muting.
                return (ForegroundCall != null) && NotServiceCall(ForegroundCall) && ForegroundCall.AllowMuteMicrophone;
            }
        }

        public MediaEncryption EncryptionInUse
        {
            get
            {
                return ForegroundCall?.EncryptionInUse ?? MediaEncryption.None;
            }
        }

        public bool DisplayCallQuality
        {
            get
            {
                return ForegroundCall?.DisplayCallQuality ?? false;
            }
        }

        public CallState CallState
        {
            get
            {
                // With no foreground call the views see CallState.Initial, which matches none of
                // the states the commands' CanExecute checks accept.
                return ForegroundCall?.CallState ?? CallState.Initial;
            }
        }

        public string DisplayName
        {
            get
            {
                return ForegroundCall?.DisplayName ?? string.Empty;
            }
        }

        public string AccountName
        {
            get
            {
                return ForegroundCall?.AccountName ?? string.Empty;
            }
        }

        public string RemoteNumber
        {
            get
            {
                return ForegroundCall?.RemoteNumber ?? string.Empty;
            }
        }

        public int Duration
        {
            get
            {
                return ForegroundCall?.Duration ?? 0;
            }
        }

        public bool ShowRingingTimer
        {
            get
            {
                return ForegroundCall?.ShowRingingTimer ?? false;
            }
        }

        public bool DisplayCallState
        {
            get
            {
                return ForegroundCall?.DisplayCallState ?? false;
            }
        }

        public string ErrorMessage
        {
            get
            {
                return ForegroundCall?.ErrorMessage ?? string.Empty;
            }
        }

        public bool IsVideoOn
        {
            get
            {
                return ForegroundCall?.IsVideoOn ?? false;
            }
        }

        public bool IsMuteOn
        {
            get
            {
                return ForegroundCall?.IsMuteOn ?? false;
            }
        }

        public bool IsSpeakerOn
        {
            get
            {
                return ForegroundCall?.IsSpeakerOn ?? false;
            }
        }

        public bool IsRecordingOn
        {
            get
            {
                return ForegroundCall?.IsRecordingOn ?? false;
            }
        }

        public bool IsNumpadOn
        {
            get
            {
                return ForegroundCall?.IsNumpadOn ?? false;
            }
        }

        public bool IsCallInfoOn
        {
            get
            {
                return ForegroundCall?.IsCallInfoOn ?? false;
            }
        }

        public bool IsCallOnHold
        {
            get
            {
                return ForegroundCall?.IsCallOnHold ?? false;
            }
        }

        public bool DisplayKeypad
        {
            get
            {
                return ForegroundCall?.DisplayKeypad ?? false;
            }
        }

        public bool IsBlindTransferOn
        {
            get
            {
                return ForegroundCall?.IsBlindTransferOn ?? false;
            }
        }

        public bool IsDefaultAvatar
        {
            get
            {
                // Defaults to true, unlike the other flags, so the placeholder avatar shows when
                // no call is in front.
                return ForegroundCall?.IsDefaultAvatar ?? true;
            }
        }

        public QualityIndicator CallQuality
        {
            get
            {
                // OnCallStatsChanged writes this only for the foreground call, mapping the numeric
                // quality score into these levels.
                return ForegroundCall?.CallQuality ?? QualityIndicator.Unknown;
            }
        }
        
        public string AudioCodec
        {
            get
            {
                // Falls back to the text "unknown" rather than an empty string when no call is in
                // front.
                return ForegroundCall?.AudioCodec ?? "unknown";
            }
        }
        
        /// <summary>
        /// The bandwidth, loss and jitter values are copied into the foreground call by
        /// OnCallStatsChanged; each returns 0 with no foreground call.
        /// </summary>
        public double UploadBw
        {
            get
            {
                return ForegroundCall?.UploadBw ?? 0;
            }
        }
        
        public double DownloadBw
        {
            get
            {
                return ForegroundCall?.DownloadBw ?? 0;
            }
        }
        
        public double ReceiveLossRate
        {
            get
            {
                return ForegroundCall?.ReceiveLossRate ?? 0;
            }
        }
        
        public double SendLossRate
        {
            get
            {
                return ForegroundCall?.SendLossRate ?? 0;
            }
        }
        
        public double RxJitterSize
        {
            get
            {
                return ForegroundCall?.RxJitterSize ?? 0;
            }
        }



        /// <summary>
        /// The Key...Pressed properties are plain flags for keypad buttons; each setter stores the
        /// value and raises its own notification, with no other effect.
        /// </summary>
        bool _key1Pressed;
        public bool Key1Pressed
        {
            get
            {
                return _key1Pressed;
            }

            set
            {
                _key1Pressed = value;
                OnPropertyChanged("Key1Pressed");
            }
        }

        bool _key2Pressed;
        public bool Key2Pressed
        {
            get
            {
                return _key2Pressed;
            }

            set
            {
                _key2Pressed = value;
                OnPropertyChanged("Key2Pressed");
            }
        }

        bool _key4Pressed;
        public bool Key4Pressed
        {
            get
            {
                return _key4Pressed;
            }

            set
            {
                _key4Pressed = value;
                OnPropertyChanged("Key4Pressed");
            }
        }

        bool _key3Pressed;
        public bool Key3Pressed
        {
            get
            {
                return _key3Pressed;
            }

            set
            {
                _key3Pressed = value;
                OnPropertyChanged("Key3Pressed");
            }
        }

        bool _key5Pressed;
        public bool Key5Pressed
        {
            get
            {
                return _key5Pressed;
            }

            set
            {
                _key5Pressed = value;
                OnPropertyChanged("Key5Pressed");
            }
        }

        bool _key6Pressed;
        public bool Key6Pressed
        {
            get
            {
                return _key6Pressed;
            }

            set
            {
                _key6Pressed = value;
                OnPropertyChanged("Key6Pressed");
            }
        }

        bool _key7Pressed;
        public bool Key7Pressed
        {
            get
            {
                return _key7Pressed;
            }

            set
            {
                _key7Pressed = value;
                OnPropertyChanged("Key7Pressed");
            }
        }

        bool _key8Pressed;
        public bool Key8Pressed
        {
            get
            {
                return _key8Pressed;
            }

            set
            {
                _key8Pressed = value;
                OnPropertyChanged("Key8Pressed");
            }
        }

        bool _key9Pressed;
        public bool Key9Pressed
        {
            get
            {
                return _key9Pressed;
            }

            set
            {
                _key9Pressed = value;
                OnPropertyChanged("Key9Pressed");
            }
        }

        bool _keyStarPressed;
        public bool KeyStarPressed
        {
            get
            {
                return _keyStarPressed;
            }

            set
            {
                _keyStarPressed = value;
                OnPropertyChanged("KeyStarPressed");
            }
        }

        bool _key0Pressed;
        public bool Key0Pressed
        {
            get
            {
                return _key0Pressed;
            }

            set
            {
                _key0Pressed = value;
                OnPropertyChanged("Key0Pressed");
            }
        }

        bool _keyPoundPressed;
        public bool KeyPoundPressed
        {
            get
            {
                return _keyPoundPressed;
            }

            set
            {
                _keyPoundPressed = value;
                OnPropertyChanged("KeyPoundPressed");
            }
        }

        /// <summary>
        /// Hidden when an outgoing call starts or a conference begins, shown when a call connects
        /// as the new foreground, and set to the opposite of IsInConference when streams start
        /// running.
        /// </summary>
        public bool ShowCommandBar
        {
            get
            {
                return _showCommandBar;
            }

            set
            {
                _showCommandBar = value;
                OnPropertyChanged("ShowCommandBar");
            }
        }

        /// <summary>
        /// Toggled by ToggleVideoAction and forced off when a conference starts or the last call is
        /// removed; only the window's visibility is tracked here.
        /// </summary>
        public bool IsVideoWindowOn
        {
            get
            {
                return _isVideoWindowOn;
            }
            set
            {
                _isVideoWindowOn = value;
                OnPropertyChanged("IsVideoWindowOn");
            }
        }

        public bool RenderIncomingCall
        {
            // Reads false while the popup is shown, without changing the stored value. Example:
            // _renderIncomingCall true and popup true gives false; once the popup is cleared the
            // same stored true is seen again.
            get { return _renderIncomingCall && !RenderActiveCallPopup; }
            set
            {
                _renderIncomingCall = value;
                // Traces every assignment to the console, alongside the log4net output.
                Console.WriteLine("RenderIncomingCall = " + value);
                OnPropertyChanged("RenderIncomingCall");
            }
        }

        public bool RenderActiveCall
        {
            // Same masking as RenderIncomingCall: the active view hides while the popup is shown.
            get { return _renderActiveCall && !RenderActiveCallPopup; }
            set
            {
                _renderActiveCall = value;
                Console.WriteLine("RenderActiveCall = " + value);
                OnPropertyChanged("RenderActiveCall");
            }
        }
        public bool RenderActiveCallPopup
        {
            get { return _renderActiveCallPopup; }
            // Changing the popup also raises RenderActiveCall and RenderIncomingCall, because both
            // getters depend on it and bindings would otherwise keep stale values.
            set
            {
                _renderActiveCallPopup = value;
                Console.WriteLine("RenderActiveCallPopup = " + value);
                OnPropertyChanged("RenderActiveCallPopup");

                OnPropertyChanged("RenderActiveCall");
                OnPropertyChanged("RenderIncomingCall");
            }
        }

        /// <summary>
        /// Keeps a participant that is in a conference or that is not the foreground call; anything
        /// that is not a ParticipantItem is rejected. Example: calls A (foreground), B and C with
        /// no conference show B and C; once all are in a conference, A shows too.
        /// </summary>
        private bool FilterParticipant(object obj)
        {
            var part = obj as ParticipantItem;
            if (part != null)
            {
                if (part.Model.IsInConference)
                    return true;
                if (!part.Model.IsForeground)
                    return true; 
            }
            return false;
        }

        /// <summary>
        /// Entry point for the core's call state event, which may run on any thread. A null call or
        /// a missing dispatcher ends the handling silently.
        /// </summary>
        private void OnCallStateChanged(Call call)
        {
            if (call == null || ServiceManager.Instance.Dispatcher == null)
                return;

            // The state is read now and captured in the closure, because the call object may have
            // moved on before the posted work runs on the UI thread.
            CallState newCallState = call.CallState;
            CallViewModel callViewModel;
            // Created on the calling thread, so the model is already in _callsList and found by
            // other lookups before the posted handler runs.
            callViewModel = FindOrCreateCallModel(call);      

            // BeginInvoke queues the work and returns at once, so the state handling runs later on
            // the UI thread, in the order the events were posted.
            if (ServiceManager.Instance.Dispatcher.Thread != Thread.CurrentThread)
            {
                ServiceManager.Instance.Dispatcher.BeginInvoke(
                    (Action)(() =>
                    {
                        OnCallStateChanged(callViewModel, call, newCallState);
                    }));
            }
            else
            {
                OnCallStateChanged(callViewModel, call, newCallState);
            }
        }

        public ICollectionView ParticipantsListView
        {
            get
            {
                return _participantsView;
            }
            // The setter ignores the instance it already holds, so only a real change raises a
            // notification.
            private set
            {
                if (value == _participantsView)
                {
                    return;
                }
                _participantsView = value;
                OnPropertyChanged("ParticipantsListView");
            }
        }

        public ObservableCollection<ParticipantItem> Participants
        {
            get
            {
                // Created lazily on first read; the setter stores a new collection without raising
                // a notification.
                return _participantsList ?? (_participantsList = new ObservableCollection<ParticipantItem>());
            }
            set
            {
                _participantsList = value;
            }
        }

        internal void SwitchSelfVideo()
        {
            // Hands the self-view camera switch straight to the service.
            _linphoneService.SwitchSelfVideo();
        }

        /// <summary>
        /// Runs on the UI thread. States that bring a call to the front first clear the old
        /// foreground's flag, then make this call the foreground (which refreshes every facade
        /// property) and rebuild the participant list.
        /// </summary>
        private void OnCallStateChanged(CallViewModel callViewModel, Call call, CallState callState)
        {
            // Logs the call's id together with the current foreground call's id, so the foreground
            // hand-off can be followed in the log.
            LOG.Info(string.Format("CallStateChanged: State - {0}. Call: {1} IsForeground={2} Foreground: {3}", callState, call.NativeCall.CallLog.CallId, callViewModel.IsForeground, ForegroundCall?.ActiveCall.NativeCall.CallLog.CallId));

            switch (callState)
            {
                // An incoming call always takes the foreground, even when another call is active,
                // and its contact details are loaded.
                case CallState.IncomingReceived:
                    if (!callViewModel.IsForeground)
                    {
                        if (ForegroundCall != null)
                        {
                            ForegroundCall.IsForeground = false;
                        }
                        // Set the current call view model to foreground
                        ForegroundCall = callViewModel;
                        callViewModel.IsForeground = true;
                        UpdateParticipants();
                    }

                    InitializeContact(callViewModel);

                    // When the core reports an auto-answer request, the model handles the incoming
                    // call with true and the incoming view, ring tone and OnIncomingCall event are
                    // skipped; otherwise the path matches InProgress.
                    if (callViewModel.ActiveCall.NativeCall.AskedToAutoanswer())
                    {
                        callViewModel.OnIncomingCall(true);
                    }
                    else
                    {
                        RenderIncomingCall = true;
                        RenderActiveCallPopup = false;
                        RenderActiveCall = false;

                        OnCallStateProgress(callViewModel);
                    }
                    break;
                // An outgoing call takes the foreground, hides the command bar and loads the
                // contact, then the trying step runs and the active view is shown.
                case CallState.OutgoingInit:
                    if (!callViewModel.IsForeground)
                    {
                        if (ForegroundCall != null)
                        {
                            ForegroundCall.IsForeground = false;
                        }
                        // Set the current call view model to foreground
                        ForegroundCall = callViewModel;
                        callViewModel.IsForeground = true;
                        UpdateParticipants();
                    }
                    
                    ShowCommandBar = false;
                    InitializeContact(callViewModel);

                    OnCallStateTrying(callViewModel);
                    RenderIncomingCall = false;
                    RenderActiveCallPopup = false;
                    RenderActiveCall = true;
                    break;
                // Shows the incoming view, raises OnIncomingCall and starts the ring tone, without
                // moving the foreground.
                case CallState.InProgress:
                    OnCallStateProgress(callViewModel);
                    break;
                case CallState.OutgoingRinging:
                    OnCallStateRinging(callViewModel);
                    break;
                case CallState.OutgoingEarlyMedia:
                    OnCallStateEarlyMedia(callViewModel);
                    break;
                // The command bar is shown only when this call was not already the foreground; an
                // existing foreground call keeps its bar state.
                case CallState.Connected:
                    if (!callViewModel.IsForeground)
                    {
                        ShowCommandBar = true;
                        if (ForegroundCall != null)
                        {
                            ForegroundCall.IsForeground = false;
                        }
                        // Set the current call view model to foreground
                        ForegroundCall = callViewModel;
                        callViewModel.IsForeground = true;
                        UpdateParticipants();
                    }
                    OnCallStateConnected(callViewModel);                  
                    break;
                // A call already marked for a conference (IsConferenceOn) does not take the
                // foreground when its streams start.
                case CallState.StreamsRunning:                     
                    if (!callViewModel.IsForeground && !callViewModel.IsConferenceOn)
                    {
                        if (ForegroundCall != null)
                        {
                            ForegroundCall.IsForeground = false;
                        }
                        // Set the current call view model to foreground
                        ForegroundCall = callViewModel;
                        callViewModel.IsForeground = true;
                        UpdateParticipants();
                    }

                    // Set the flag if the call is in conference
                    callViewModel.IsInConference = callViewModel.ActiveCall.NativeCall.Conference != null;
                    ShowCommandBar = !callViewModel.IsInConference;

                    OnCallStateStreamsRunning(callViewModel, call);                      
                    break;
                case CallState.OutgoingRemoteRinging:
                    // Refreshes the conference flag from the native call before the (empty)
                    // remote-updating step.
                    callViewModel.IsInConference = callViewModel.ActiveCall.NativeCall.Conference != null;
                    OnCallStateRemoteUpdating(callViewModel);
                    break;
                case CallState.OutgoingUpdatedByRemote:
                    OnCallStateRemoteUpdated(callViewModel,call);
                    break;
                // A referred incoming call takes the foreground; the pausing step it then calls
                // does nothing.
                case CallState.IncomingReferred:
                    if (!callViewModel.IsForeground)
                    {
                        if (ForegroundCall != null)
                        {
                            ForegroundCall.IsForeground = false;
                        }
                        // Set the current call view model to foreground
                        ForegroundCall = callViewModel;
                        callViewModel.IsForeground = true;
                        UpdateParticipants();
                    }
                    OnCallStateRemotePausing(callViewModel);
                    break;
                case CallState.OutgoingPaused:
                    OnCallStateRemotePaused(callViewModel);
                    break;
                case CallState.Pausing:
                    OnCallStateLocalPausing(callViewModel);
                    break;
                case CallState.Paused:
                    OnCallStateLocalPaused(callViewModel);
                    break;
                case CallState.Resuming:
                    OnCallStateLocalResuming(callViewModel);
                    break;
                case CallState.Updating:
                    OnCallStateUpdating(callViewModel);
                    break;
                // An ended call is removed immediately, while Declined and Error calls go through
                // the deferred queue and stay visible for a while.
                case CallState.End:
                    OnCallStateClosed(callViewModel, call);                    
                    break;
                case CallState.Declined:
                    OnCallStateDeclined(callViewModel, call);
                    break;
                case CallState.Referred:
                    OnCallStateReferred(callViewModel);
                    break;
                case CallState.Error:       
                    OnCallStateError(callViewModel, call);
                    break;
                // Any other state is ignored.
                default:
                    break;
            }
        }


        /// <summary>
        /// Looks the remote username up in the contacts model. When a contact is found, its avatar
        /// (or a default, reported through the out flag) and its UI name replace the values set in
        /// FindOrCreateCallModel.
        /// </summary>
        private void InitializeContact(CallViewModel callViewModel)
        {
            ContactViewModel fromContact = _contactsModel.GetContact(callViewModel.ActiveCall.Remote.Username);

            if (fromContact != null)
            {
                bool isDefaultAvatar;
                callViewModel.Avatar = ImageHelper.LoadContactAvatar(fromContact.Contact?.Avatar, out isDefaultAvatar);
                callViewModel.IsDefaultAvatar = isDefaultAvatar;
                callViewModel.DisplayName = fromContact.ContactUI;
            }
            else
            {                
                // Without a contact the display name stays as set on creation (remote display name
                // or username) and the default avatar flag is set.
                callViewModel.IsDefaultAvatar = true;
            }
        }

        /// <summary>
        /// Rebuilds the participant list from the tracked calls. With one call or none the list
        /// stays empty. Calls still InProgress (ringing) are left out. Example: A foreground
        /// StreamsRunning, B Paused, C InProgress adds A and B, and the filter then hides A unless
        /// it is in a conference.
        /// </summary>
        private void UpdateParticipants()
        {
             // Locks the collection object, the same lock OnUpdateCallTimer takes while iterating
             // it; the Add calls below run under the _callsList lock instead.
             lock (Participants)
            {
                Participants.Clear();
            }

            lock (_callsList)
            {
                if (_callsList.Count > 1)
                {
                    foreach (CallViewModel c in _callsList)
                    { 
                        if (c.CallState != CallState.InProgress)
                            Participants.Add(new ParticipantItem(c));
                    }
                }
            }
            // Re-applies FilterParticipant, since items added to the view are not re-filtered when
            // a call's foreground or conference flag later changes.
            ParticipantsListView.Refresh();
        }
        
        /// <summary>
        /// Linear search by ActiveCall.Equals; the first match is returned, and null for a null
        /// call or no match.
        /// </summary>
        public CallViewModel FindCallViewModel(Call call)
        {
            if (call == null)
                return null;

            lock(_callsList)
            {
                foreach (CallViewModel m in _callsList)
                {
                    if (m.ActiveCall.Equals(call))
                        return m;
                }
            }
            return null;
        }

        /// <summary>
        /// Same search keyed on the native call object, used by handlers whose events carry the
        /// native call.
        /// </summary>
        public CallViewModel FindCallViewModel(core.linphone.Call call)
        {
            if (call == null)
                return null;

            lock (_callsList)
            {
                foreach (CallViewModel m in _callsList)
                {
                    if (m.ActiveCall.NativeCall.Equals(call))
                        return m;
                }
            }
            return null;
        }

        /// <summary>
        /// Removes the call module.
        /// </summary>
        /// <returns>The count of calls left.</returns>
        /// <param name="callViewModel">Call module.</param>
        internal int RemoveCallViewModel(CallViewModel callViewModel)
        {
            LOG.Debug("RemoveCall " + callViewModel.GetHashCode());
            int remainCallsCount = 0;
            lock (_callsList)
            {
                callViewModel.OnDeclineCall -= CallDeclined;
                callViewModel.OnAcceptCall -= CallAccepted;
                callViewModel.OnCallTerminated -= CallTerminated;
                callViewModel.OnAttendedTransfer -= CallAttendedTransfer;

                // Read before the model is disposed and removed, so the hand-off below uses the
                // flag the call had while it was listed.
                bool isForeground = callViewModel.IsForeground;
                callViewModel.Dispose();
                _callsList.Remove(callViewModel);

                if (isForeground)
                {
                    // Example: list [A, B, C] with B in front; removing B makes A the foreground.
                    // The setter raises all facade notifications while the lock is still held.
                    ForegroundCall = _callsList.Count > 0 ? _callsList[0] : null;
                    if (ForegroundCall != null)
                        ForegroundCall.IsForeground = true;
                }
                remainCallsCount = _callsList.Count;
            }

            if (remainCallsCount == 0)
            {
                timerCall.Stop();
                RenderActiveCall = false;
                RenderIncomingCall = false;
                RenderActiveCallPopup = false;

                IsVideoWindowOn = false;
                VideoWindowToggled?.Invoke(this, false);

                CallViewDestroyed?.Invoke(this, EventArgs.Empty);
                // The sender is whatever ForegroundCall now holds, which is null when the removed
                // call was the foreground.
                DialCallTypeChanged?.Invoke(ForegroundCall, DialpadCallType.Direct);
            }
            return remainCallsCount;
        }
        
        /// <summary>
        /// Returns the first listed call, in creation order, that is not skipVM, or null when there
        /// is none.
        /// </summary>
        internal CallViewModel GetNextViewModel(CallViewModel skipVM)
        {
            lock (_callsList)
            {
                foreach (CallViewModel vm in _callsList)
                {
                    if (!vm.Equals(skipVM))
                        return vm;
                }
            }
            return null;
        }

        /// <summary>
        /// Membership test by Equals. TerminateCall and AcceptCall call it while already holding
        /// the _callsList lock; Monitor locks are re-entrant, so the same thread can take it again.
        /// </summary>
        internal bool FindCallViewModel(CallViewModel callViewModel)
        {
            lock (_callsList)
            {
                foreach (CallViewModel vm in _callsList)
                {
                    if (vm.Equals(callViewModel))
                        return true;
                }
            }
            return false;
        }
        
        /// <summary>
        /// Returns true when the model is listed and not in Declined, even if the service call
        /// threw, since the exception is only logged. The model stays listed; removal happens later
        /// through the state handlers.
        /// </summary>
        internal bool TerminateCall(CallViewModel viewModel, string message)
        {
            lock (_callsList)
            {
                // A listed call already in Declined is skipped and false returned, as is any call
                // not in the list.
                if (FindCallViewModel(viewModel) && viewModel.CallState != CallState.Declined)
                {
                    LOG.Info(string.Format("Terminating call for {0}. {1} With message {2}", viewModel.DisplayName, viewModel.ActiveCall.NativeCall.NativePtr, message));
                    try
                    {
                        // Goes through ServiceManager's service rather than the injected field;
                        // the message text is passed to the core along with the native call.
                        ServiceManager.Instance.LinphoneService.TerminateCall(viewModel.ActiveCall.NativeCall, message);
                    }
                    catch (Exception ex)
                    {
                        ServiceManager.LogError("TerminateCall", ex);
                    }
                    return true;
                }
            }
            return false;
        }
        
        /// <summary>
        /// Accepts only a listed call, passing its account and native call, two fixed false flags
        /// and the caller's video choice; a failure from the service is logged and not rethrown.
        /// </summary>
        internal void AcceptCall(CallViewModel viewModel, bool acceptWithVideo)
        {
            lock (_callsList)
            {
                if (FindCallViewModel(viewModel))
                {
                    LOG.Info(string.Format("Accepting call call for {0}. {1}", viewModel.DisplayName
                                           , viewModel.ActiveCall.NativeCall.NativePtr));
                    try
                    {
                        ServiceManager.Instance.LinphoneService.AcceptCall(viewModel.ActiveCall.Account, viewModel.ActiveCall.NativeCall, false, false, acceptWithVideo);
                    }
                    catch (Exception ex)
                    {
                        ServiceManager.LogError("AcceptCall", ex);
                    }
                }
            }
        }

        /// <summary>
        /// Attaches seven handlers to the service. Each call adds them again, so two calls without
        /// an UnsubscribeEvents in between deliver every event twice.
        /// </summary>
        public void SubscribeForEvents()
        {
            _linphoneService.OnHoldStateChangedEvent += OnHoldStateChanged;
            _linphoneService.OnCameraMuteEvent += OnCameraMuted;
            _linphoneService.CallStateChangedEvent += OnCallStateChanged;
            _linphoneService.ErrorEvent += OnErrorEvent;
            _linphoneService.OnConferenceStarted += ConferenceStarted;
            _linphoneService.OnConferenceEnded += ConferenceEnded;
            _linphoneService.CallStatisticsChangedEvent += OnCallStatsChanged;
        }

        /// <summary>
        /// Detaches the same seven handlers and also stops, disposes and nulls the call timer.
        /// FindOrCreateCallModel reads timerCall when it adds a call, so this belongs at the end of
        /// the instance's use.
        /// </summary>
        public void UnsubscribeEvents()
        {
            _linphoneService.OnHoldStateChangedEvent -= OnHoldStateChanged;
            _linphoneService.OnCameraMuteEvent -= OnCameraMuted;
            _linphoneService.CallStateChangedEvent -= OnCallStateChanged;
            _linphoneService.ErrorEvent -= OnErrorEvent;
            _linphoneService.OnConferenceStarted -= ConferenceStarted;
            _linphoneService.OnConferenceEnded -= ConferenceEnded;
            _linphoneService.CallStatisticsChangedEvent -= OnCallStatsChanged;
            if (timerCall != null)
            {
                timerCall.Stop();
                timerCall.Dispose();
                timerCall = null;
            }
        }

        /// <summary>
        /// Re-posts itself to the UI thread and returns when called elsewhere. On the UI thread it
        /// stores the conference, marks every tracked call as in the conference and rebuilds the
        /// participant list, so the filter now shows the foreground call too.
        /// </summary>
        private void ConferenceStarted(object sender, Conference conf)
        {
            if (ServiceManager.Instance.Dispatcher.Thread != Thread.CurrentThread)
            {
                ServiceManager.Instance.Dispatcher.BeginInvoke(
                   (Action)(() =>
                   {
                       ConferenceStarted(sender, conf);
                   }));
                return;
            }

            _mainConference = conf;
       
            lock (_callsList)
            {
                foreach (var m in _callsList)
                {
                    m.IsInConference = true;
                }
            }
            UpdateParticipants();
        }

        /// <summary>
        /// Mirror of ConferenceStarted: clears the conference flag on every call and rebuilds the
        /// list before dropping the stored conference.
        /// </summary>
        private void ConferenceEnded(object sender, Conference conf)
        {
            if (ServiceManager.Instance.Dispatcher.Thread != Thread.CurrentThread)
            {
                ServiceManager.Instance.Dispatcher.BeginInvoke(
                   (Action)(() =>
                   {
                       ConferenceEnded(sender, conf);
                   }));
                return;
            }
            lock (_callsList)
            {
                foreach (var m in _callsList)
                {
                    m.IsInConference = false;
                }
            }
            UpdateParticipants();

            _mainConference = null;
        }

        /// <summary>
        /// Only a native call as sender is handled, and only when it belongs to the foreground
        /// call; statistics for background calls are dropped.
        /// </summary>
        private void OnCallStatsChanged(object sender, CallStatsEventArgs e)
        {
            if (ServiceManager.Instance.Dispatcher.Thread != Thread.CurrentThread)
            {
                ServiceManager.Instance.Dispatcher.BeginInvoke(
                   (Action)(() =>
                   {
                       OnCallStatsChanged(sender, e);
                   }));
                return;
            }

            core.linphone.Call eventCall = sender as core.linphone.Call;
            if (eventCall != null)
            {
                lock (_callsList)
                {
                    CallViewModel vm = FindCallViewModel(eventCall);

                    if (vm?.IsForeground == true)
                    {                                              
                        //convert e.CallQuality to QualityIndicator
                        if (e.CallQuality >= 4.0f)
                        {
                            vm.CallQuality = QualityIndicator.Exceptional;
                        }
                        else if (e.CallQuality >= 3.0f)
                        {
                            vm.CallQuality = QualityIndicator.Great;
                        }
                        else if (e.CallQuality >= 2.0f)
                        {
                            vm.CallQuality = QualityIndicator.Average;
                        }
                        else if (e.CallQuality >= 1.0f)
                        {
                            vm.CallQuality = QualityIndicator.FairlyBad;
                        }
                        else if (e.CallQuality >= 0.0f)
                        {
                            vm.CallQuality = QualityIndicator.Bad;
                        }
                        else
                        {
                            vm.CallQuality = QualityIndicator.Unknown;
                        }
                        // The remaining statistics are copied as-is; a background call keeps
                        // whatever values it had the last time it was the foreground.
                        vm.AudioCodec = e.AudioCodec;
                        vm.VideoCodec = e.VideoCodec;
                        vm.DownloadBw = e.DownloadBandwidth;
                        vm.UploadBw = e.UploadBandwidth;
                        vm.ReceiveLossRate = e.ReceivePacketLoss;
                        vm.SendLossRate = e.SendPacketLoss;
                        vm.RxJitterSize = e.ReceiveJitter;
                        vm.EncryptionInUse = e.MediaEncryption;
                    }
                }
            }
        }


        public void UpdateNotifications()
        {
        }

        /// <summary>
        /// Re-posted to the UI thread like the other handlers. The listed codes are accepted
        /// without any action, and codes not listed fall out of the switch the same way.
        /// </summary>
        private void OnErrorEvent(object sender, string message, core.Enums.LinphoneErrorCode errorCode)
        {
            if (ServiceManager.Instance.Dispatcher.Thread != Thread.CurrentThread)
            {
                ServiceManager.Instance.Dispatcher.BeginInvoke(
                    (Action)(() => { OnErrorEvent(sender, message, errorCode); }));
                return;
            }

            switch (errorCode)
            {
                case core.Enums.LinphoneErrorCode.NetworkError:
                case core.Enums.LinphoneErrorCode.IoError:
                case core.Enums.LinphoneErrorCode.OperationNotPermitted:
                case core.Enums.LinphoneErrorCode.OperationNotSupported:
                case core.Enums.LinphoneErrorCode.Forbidden:
                case core.Enums.LinphoneErrorCode.NotFound:
                case core.Enums.LinphoneErrorCode.InvalidOperation:
                case core.Enums.LinphoneErrorCode.WrongArgument:
                case core.Enums.LinphoneErrorCode.WrongState:
                case core.Enums.LinphoneErrorCode.Unexpected:
                case core.Enums.LinphoneErrorCode.InternalError:
                    break;
                // A recording that could not be saved clears the recording flag of the call sent
                // as the event's sender, so the record toggle shows off again.
                case core.Enums.LinphoneErrorCode.RecordingNotSaved:
                    var call = sender as core.linphone.Call;
                    if (call != null)
                    {
                        FindCallViewModel(call).IsRecordingOn = false;
                    }
                    break;
            }
        }

        /// <summary>
        /// Video is on exactly when the camera is not muted; listeners are told through
        /// AudioVideoSettingsUpdated, and nothing happens when the call is not tracked.
        /// </summary>
        private void OnCameraMuted(core.Events.CameraMuteEventArgs e)
        {
            if (ServiceManager.Instance.Dispatcher.Thread != Thread.CurrentThread)
            {
                ServiceManager.Instance.Dispatcher.BeginInvoke(
                   (Action)(() =>
                   {
                       OnCameraMuted(e);
                   }));
                return;
            }
            CallViewModel vm = FindCallViewModel(e.LcCall);
            if (vm != null)
            {
                vm.IsVideoOn = !e.IsMuted;
                AudioVideoSettingsUpdated?.Invoke(this, vm);
            }
        }

        /// <summary>
        /// Mirrors the core's held state into the call's IsCallOnHold; untracked calls are ignored.
        /// </summary>
        private void OnHoldStateChanged(object sender, OnHoldStateChangedEventArgs e)
        {
            if (ServiceManager.Instance.Dispatcher.Thread != Thread.CurrentThread)
            {
                ServiceManager.Instance.Dispatcher.BeginInvoke(
                   (Action)(() =>
                   {
                       OnHoldStateChanged(sender, e);
                   }));
                return;
            }

            CallViewModel vm = FindCallViewModel(e.HoldCall);
            if (vm != null)
            {
                vm.IsCallOnHold = e.IsCallHeld;
            }
        }

        /// <summary>
        /// Returns the tracked model for the call, or creates, wires up and lists a new one. The
        /// lookup and the add take the lock separately.
        /// </summary>
        public CallViewModel FindOrCreateCallModel(Call call)
        {
            CallViewModel vm = FindCallViewModel(call);
            if (vm == null)
            {
                vm = new CallViewModel(_linphoneService, call);
                vm.OnDeclineCall += CallDeclined;
                vm.OnAcceptCall += CallAccepted;
                vm.OnAttendedTransfer += CallAttendedTransfer;
                vm.CallConnectingTimeout += OnCallConnectingTimeout;
                vm.OnCallTerminated += CallTerminated;
                vm.PropertyChanged += OnCallPropertyChanged;
                // Null when the call has no account.
                vm.AccountName = call.Account?.DisplayName;                
                // Falls back to the username when the remote display name is null or empty.
                // Example: display name "" and username "1001" shows "1001".
                vm.DisplayName = string.IsNullOrEmpty(call.Remote.DisplayName) ? call.Remote.Username : call.Remote.DisplayName;
                vm.RemoteNumber = call.Remote.Username;
                LOG.Info("Adding new call " + vm.GetHashCode() + " NativeCall: " + call.NativeCall.GetHashCode());
                lock (_callsList)
                {
                    _callsList.Add(vm);
                }

                // The timer starts with the first call and keeps running until RemoveCallViewModel
                // empties the list.
                if (!timerCall.Enabled)
                {
                    timerCall.Start();
                }
            }
            return vm;
        }

        /// <summary>
        /// Called when a call's property changed.
        /// </summary>
        /// <param name="sender">Sender.</param>
        /// <param name="e">E.</param>
        private void OnCallPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Re-raises a call model's change as the same-named facade notification, so the views
            // re-read the foreground value. The first group is forwarded from any call, the
            // statistics group only from the foreground call, and names not listed are dropped.
            switch (e.PropertyName)
            {
                //State updated
                case "DisplayName":
                case "Avatar":
                case "DisplayEncryptionIcon":
                case "AllowMuteMicrophone":
                case "EncryptionInUse":
                case "DisplayCallQuality":
                case "CallState":
                case "AccountName":
                case "RemoteNumber":
                case "Duration":
                case "ShowRingingTimer":
                case "DisplayCallState":
                case "ErrorMessage":
                case "IsVideoOn":
                case "IsMuteOn":
                case "IsSpeakerOn":
                case "IsNumpadOn":
                case "IsCallInfoOn":
                case "IsCallOnHold":
                case "DisplayKeypad":
                case "IsBlindTransferOn":
                case "IsRecordingOn":
                case "IsDefaultAvatar":
                    OnPropertyChanged(e.PropertyName);
                    break;
                // Statistics names are forwarded only when the sender is the foreground call.
                case "CallQuality":
                case "AudioCodec":
                case "UploadBw":
                case "DownloadBw":
                    // only show kpi info for the foreground call
                    CallViewModel vm = sender as CallViewModel;
                    if (vm != null && vm.IsForeground)
                    {
                        OnPropertyChanged(e.PropertyName);
                    }
                    break;
            }
        }

        /// <summary>
        /// Raised by a call model when the user declines. The decline goes to the service, the
        /// participant list is rebuilt and OnCallDeclined is raised; the model itself stays listed
        /// until a state handler removes it.
        /// </summary>
        private void CallDeclined(object sender, CallEventArgs e)
        {          
            _linphoneService.DeclineCall(e.ActiveCall);
            UpdateParticipants();
            OnCallDeclined?.Invoke(this, sender as CallViewModel);
        }

        /// <summary>
        /// Accepts through AcceptCall, which ignores a sender that is not a tracked model, then
        /// switches to the active view and navigates to it. The events are raised even when nothing
        /// was accepted.
        /// </summary>
        private void CallAccepted(object sender, AcceptCallEventArgs e)
        {
            CallViewModel vm = sender as CallViewModel;

            AcceptCall(vm, e.AcceptWithVideo);
            RenderIncomingCall = false;
            RenderActiveCall = true;

            OnCallAccepted?.Invoke(this,vm);
            ViewActivated?.Invoke(this, NavigationType.ActiveCallView);
        }

        /// <summary>
        /// A call that does not connect in time is terminated with the "NotReachable" message,
        /// which TerminateCall passes to the core.
        /// </summary>
        private void OnCallConnectingTimeout(object sender, EventArgs e)
        {
            var cvm = sender as CallViewModel;
            if (cvm != null && cvm.ActiveCall != null)            
                TerminateCall(cvm, "NotReachable");            
        }

        /// <summary>
        /// Raises OnCallFailed first, then lets the model close; OnClosed can clear waitToRemove
        /// through the ref argument. When it stays true the call is queued and the deferred timer
        /// started; when cleared, the model stays listed here.
        /// </summary>
        private void OnCallStateError(CallViewModel callViewModel, Call call)
        {
            OnCallFailed?.Invoke(this, callViewModel);

            bool waitToRemove = true;
            callViewModel.OnClosed(ref waitToRemove, call.LinphoneMessage, call.SipErrorCode);
            if (waitToRemove)
            {
                lock(deferredLock)
                {
                    // The failed call is not removed right away. It is queued and removed by
                    // DeferredHideOnError once the timer elapses, which keeps the error state
                    // visible meanwhile.
                    errorCallQueue.Enqueue(callViewModel);

                    // Starting the timer after each enqueue keeps it running while at least one
                    // failed call is waiting.
                    if (deferredHideTimer != null)
                    {
                        deferredHideTimer.Interval = TimeSpan.FromMilliseconds(DECLINE_WAIT_TIMEOUT);
                        deferredHideTimer.Start();
                        LOG.Debug("Starting deferred hide timer");
                    }
                }
            }
        }

        private void OnCallStateReferred(CallViewModel callViewModel)
        {
            // do nothing
        }

        /// <summary>
        /// Raises OnCallDeclined, logs, closes the model with the extra true argument and queues it
        /// for deferred removal in every case; the flag OnClosed returns is not read.
        /// </summary>
        private void OnCallStateDeclined(CallViewModel callViewModel, Call call)
        {
            OnCallDeclined?.Invoke(this, callViewModel);

            LOG.Info($"OnCallDeclined: Result Code - {call.SipErrorCode}. Message: {call.LinphoneMessage} Call: {call.NativeCall}");
            bool isTimedout = false;
            callViewModel.OnClosed(ref isTimedout, call.LinphoneMessage, call.SipErrorCode, true);

            // Queued like a failed call, so DeferredHideOnError removes it once the timer elapses.
            lock (deferredLock)
            {
                errorCallQueue.Enqueue(callViewModel);
                deferredHideTimer.Interval = TimeSpan.FromMilliseconds(DECLINE_WAIT_TIMEOUT);
                deferredHideTimer.Start();
            }
            // Both ring tones are stopped, since a declined call may have been incoming (ring
            // tone) or outgoing (ring back tone).
            ServiceManager.Instance.SoundService.StopRingBackTone();
            ServiceManager.Instance.SoundService.StopRingTone();
            // Runs after the timer has been started, so on this path DestroyCall finds the timer
            // enabled and leaves CallViewDestroyed to DeferredHideOnError.
            DestroyCall(callViewModel, call);
        }

        /// <summary>
        /// Acts only when the service reports no active calls: the video window handle is cleared
        /// and the foreground dropped. CallViewDestroyed is raised only while no deferred removal
        /// is pending, so a queued error stays on screen.
        /// </summary>
        private void DestroyCall(CallViewModel callViewModel, Call call)
        {
            if (_linphoneService.GetActiveCallsCount == 0)
            {
                ServiceManager.Instance.LinphoneService.SetVideoCallWindowHandle(IntPtr.Zero, true);
                lock (deferredLock)
                {
                    // When the deferred hide timer is already running, CallViewDestroyed is left
                    // to DeferredHideOnError, so the view is not destroyed while a failed call is
                    // still showing its error.
                    if (deferredHideTimer != null && !deferredHideTimer.IsEnabled)
                    {                 
                        CallViewDestroyed?.Invoke(this, EventArgs.Empty);
                    }
                }
                // Clearing the foreground makes every facade return its default, even though the
                // queued model stays listed until its timer tick.
                ForegroundCall = null;
            }            
        }

        /// <summary>
        /// Handles a call that ended: raises OnCallTerminated, closes the model and removes it at
        /// once. When other calls remain and the closed call was still ringing, the view is chosen
        /// from the new foreground: incoming if it is also ringing, active otherwise. When none
        /// remain, self view is disabled.
        /// </summary>
        private void OnCallStateClosed(CallViewModel callViewModel, Call call)
        {
            LOG.Info($"OnCallClosed: Result Code - {call.SipErrorCode}. Message: {call.LinphoneMessage} Call: {call.NativeCall} Current State: {callViewModel.CallState}");

            bool isTimedout = false;
            // Read before OnClosed runs, so it reflects the state the call had when the end was
            // reported.
            bool wasInProgress = callViewModel.CallState == CallState.InProgress;
            OnCallTerminated?.Invoke(this, callViewModel);
            callViewModel.OnClosed(ref isTimedout, call.LinphoneMessage, call.SipErrorCode);                    

            int vmCount = RemoveCallViewModel(callViewModel);
            UpdateParticipants();

            bool nextItemInProgress = false;
            if (ForegroundCall != null)
            {
                nextItemInProgress = ForegroundCall.CallState == CallState.InProgress;
            }
            if (vmCount > 0)
            {
                // Example: A StreamsRunning and B ringing in front; B ends, A becomes the
                // foreground, and the active view is shown. If the ended call was not ringing, the
                // render flags are left as they were.
                if (wasInProgress)
                {
                    if (nextItemInProgress)
                    {
                        RenderActiveCall = false;
                        RenderIncomingCall = true;
                    }
                    else
                    {
                        RenderActiveCall = true;
                        RenderIncomingCall = false;
                    }

                    RenderActiveCallPopup = false;
                }
            }
            else if (vmCount == 0)
            {
                ServiceManager.Instance.LinphoneService.EnableSelfView(false);
                CallViewDestroyed?.Invoke(this, EventArgs.Empty);
            }
        }

        private void OnCallStateUpdating(CallViewModel callViewModel)
        {
            // do nothing            
        }

        /// <summary>
        /// A local resume clears the hold flag and raises OnCallResumed; the model is updated
        /// first.
        /// </summary>
        private void OnCallStateLocalResuming(CallViewModel callViewModel)
        {
             callViewModel.OnResumed();
             callViewModel.IsCallOnHold = false;
             OnCallResumed?.Invoke(this, callViewModel);
        }

        /// <summary>
        /// The model is told first, then its state is set to Paused and held, and OnCallLocalPaused
        /// is raised.
        /// </summary>
        private void OnCallStateLocalPaused(CallViewModel callViewModel)
        {
            callViewModel.OnLocalPaused();
            callViewModel.CallState = CallState.Paused;
            callViewModel.IsCallOnHold = true;
            OnCallLocalPaused?.Invoke(this, callViewModel);
        }

        /// <summary>
        /// Only records the transitional state; the hold flag changes when Paused arrives.
        /// </summary>
        private void OnCallStateLocalPausing(CallViewModel callViewModel)
        {
            callViewModel.CallState = CallState.Pausing;                       
        }

        /// <summary>
        /// Stores the remote pause as OutgoingPaused and raises OnCallRemotePaused; the local hold
        /// flag is left alone.
        /// </summary>
        private void OnCallStateRemotePaused(CallViewModel callViewModel)
        {
            callViewModel.OnRemotePaused();
            callViewModel.CallState = CallState.OutgoingPaused;
            OnCallRemotePaused?.Invoke(this, callViewModel);            
        }

        private void OnCallStateRemotePausing(CallViewModel callViewModel)
        {
            // do nothing
        }

        /// <summary>
        /// Lets the service answer the remote update; the event's sender is the Call object, not
        /// this view model.
        /// </summary>
        private void OnCallStateRemoteUpdated(CallViewModel callViewModel,Call call)
        {
            ServiceManager.Instance.LinphoneService.HandleRemoteCallUpdate(call.NativeCall);
            OnCallRemoteUpdated?.Invoke(call, callViewModel);
        }

        private void OnCallStateRemoteUpdating(CallViewModel callViewModel)
        {
            // do nothing
        }

        /// <summary>
        /// Marks the model as streaming. For calls outside a conference it records the negotiated
        /// encryption, raises OnCallStreamsRunning, sets video state and applies account media
        /// settings and stored gains.
        /// </summary>
        private void OnCallStateStreamsRunning(CallViewModel callViewModel, Call call)
        {
 
            callViewModel.OnStreamRunning();
            if (!callViewModel.IsInConference)
            {
               
                callViewModel.EncryptionInUse = call.NativeCall.CurrentParams.MediaEncryption;
                OnCallStreamsRunning?.Invoke(this, callViewModel);
              
                // With an account, its VideoMute decides; without one, a non-video call turns
                // video off. Example: VideoMute false and video enabled in the current params
                // turns video on; VideoMute false and video disabled leaves both flags unchanged.
                if ((call.Account?.VideoMute ?? !call.IsVideoCall))
                {
                    callViewModel.IsVideoOn = false;
                    callViewModel.SavedIsVideoOn = false;
                }
                else if (call.NativeCall.CurrentParams.VideoEnabled)
                {
                    callViewModel.IsVideoOn = true;
                    callViewModel.SavedIsVideoOn = true;
                }
                ServiceManager.Instance.FindAccountRegistrator(call.Account);
                ServiceManager.Instance.LinphoneService.UpdateMediaSettings(call.Account);
                double val;
                // Gains are stored as percentages from 0 to 100, with 100 as the default and the
                // fallback for unparsable text. The core expects a fraction, so a stored "75"
                // becomes 0.75.
                if (!double.TryParse(ServiceManager.Instance.ConfigurationService.Get(ConfSection.GENERAL, ConfEntry.MicrophoneGain, "100"), out val))
                {
                    val = 100;
                }
             ServiceManager.Instance.LinphoneService.SetMicrophoneGain((float)(val / 100));
                
                if (!double.TryParse(ServiceManager.Instance.ConfigurationService.Get(ConfSection.GENERAL, ConfEntry.SpeakerVolume, "100"), out val))
                {
                    val = 100;
                }
                ServiceManager.Instance.LinphoneService.SetSpeakerVolume((float)(val / 100));
            }
        }

        /// <summary>
        /// Subscribers of OnCallConnected run before the model's OnConnected, so they see the model
        /// in its previous state.
        /// </summary>
        private void OnCallStateConnected(CallViewModel callViewModel)
        {
            OnCallConnected?.Invoke(this, callViewModel);
            callViewModel.OnConnected();
        }

        private void OnCallStateEarlyMedia(CallViewModel callViewModel)
        {
            callViewModel.OnEarlyMedia();
        }

        /// <summary>
        /// Outgoing ringing: the model is updated, listeners are told, the app navigates to the
        /// active call view, and the active view is shown.
        /// </summary>
        private void OnCallStateRinging(CallViewModel callViewModel)
        {
            callViewModel.OnRinging();
            OnCallRinging?.Invoke(this, callViewModel);
            ViewActivated?.Invoke(this, NavigationType.ActiveCallView);

            RenderActiveCall = true;
            RenderIncomingCall = false;
            RenderActiveCallPopup = false;
        }

        /// <summary>
        /// Shared by IncomingReceived (without auto-answer) and InProgress: shows the incoming
        /// view, raises OnIncomingCall, starts the ring tone and tells the model with false.
        /// </summary>
        private void OnCallStateProgress(CallViewModel callViewModel)
        {
            RenderActiveCall = false;
            RenderIncomingCall = true;
            RenderActiveCallPopup = false;

            OnIncomingCall?.Invoke(this, callViewModel);
            ServiceManager.Instance.SoundService.PlayRingTone();                           
            callViewModel.OnIncomingCall(false);
        }

        /// <summary>
        /// Raises OnCallTrying before the model's OnTrying, the same event-first order as
        /// Connected.
        /// </summary>
        private void OnCallStateTrying(CallViewModel callViewModel)
        {
            OnCallTrying?.Invoke(this, callViewModel);
            callViewModel.OnTrying();
        }

        /// <summary>
        /// Runs on the UI thread. Stops the timer, removes the oldest queued call and rebuilds the
        /// participant list. When the queue is then empty CallViewDestroyed fires; otherwise the
        /// timer restarts for the next one. Example: two calls declined together leave at about 3 s
        /// and 6 s.
        /// </summary>
        private void DeferredHideOnError(object sender, EventArgs e)
        {
            lock (deferredLock)
            {
                deferredHideTimer.Stop();

                CallViewModel vm = errorCallQueue.Dequeue();
                RemoveCallViewModel(vm);
                UpdateParticipants();
                
                if (errorCallQueue.Count == 0)
                {
                    CallViewDestroyed?.Invoke(this, EventArgs.Empty);
                }
                else
                {
                    deferredHideTimer.Interval = TimeSpan.FromMilliseconds(DECLINE_WAIT_TIMEOUT);
                    deferredHideTimer.Start();
                    LOG.Debug("Starting deferred hide timer");
                }
            }
        }

        /// <summary>
        /// A new command object is built on each read, with CanToggleHold as its CanExecute.
        /// </summary>
        public ActionCommand ToggleHoldCommand
        {
            get { return new ActionCommand(ToggleHoldAction, CanToggleHold); }
        }

        private bool CanToggleHold(object arg)
        {
            // Hold is offered only for a non-service foreground call that is streaming or locally
            // paused.
            if (ForegroundCall == null)
                return false;

            return NotServiceCall(ForegroundCall) && (ForegroundCall.CallState == CallState.StreamsRunning || ForegroundCall.CallState == CallState.Paused);
        }

        /// <summary>
        /// Only asks the core to pause or resume; the view changes come from the later Pausing,
        /// Paused and Resuming state events.
        /// </summary>
        private void ToggleHoldAction(object args)
        {
            switch (ForegroundCall.CallState)
            {
                case CallState.StreamsRunning:
                    _linphoneService.PauseCall(ForegroundCall.ActiveCall.NativeCall);
                    break;
                case CallState.Paused:
                    _linphoneService.ResumeCall(ForegroundCall.ActiveCall.NativeCall);
                    break;
            }
        }

        public ActionCommand ToggleKeypadCommand
        {
            get { return new ActionCommand(ToggleKeypadAction, CanToggleKeypad); }
        }

        /// <summary>
        /// The keypad is available only while the foreground call is streaming.
        /// </summary>
        private bool CanToggleKeypad(object arg)
        {
            if (ForegroundCall == null)
                return false;

            return ForegroundCall.CallState == CallState.StreamsRunning;
        }

        /// <summary>
        /// Both flags are inverted together, so they keep whatever relation they had before.
        /// </summary>
        private void ToggleKeypadAction(object args)
        {
            ForegroundCall.IsNumpadOn = !ForegroundCall.IsNumpadOn;
            ForegroundCall.DisplayKeypad = !ForegroundCall.DisplayKeypad;
        }

        public ActionCommand ToggleMuteCommand
        {
            get { return new ActionCommand(ToggleMuteAction, CanToggleMute); }
        }

        private bool CanToggleMute(object arg)
        {
            if (ForegroundCall == null)
                return false;
            return NotServiceCall(ForegroundCall) && ForegroundCall.CallState == CallState.StreamsRunning;
        }

        /// <summary>
        /// The model's flag is inverted first; the IsMuteOn facade then reads that new value from
        /// the same foreground call and passes it to MuteCall.
        /// </summary>
        private void ToggleMuteAction(object args)
        {
            ForegroundCall.IsMuteOn = !ForegroundCall.IsMuteOn;
            ForegroundCall.MuteCall(IsMuteOn);
            
        }

        public ActionCommand ToggleSpeakerCommand
        {
            get { return new ActionCommand(ToggleSpeakerAction, CanToggleSpeaker); }
        }

        /// <summary>
        /// The speaker toggle is offered only while the foreground call is streaming.
        /// </summary>
        private bool CanToggleSpeaker(object arg)
        {
            if (ForegroundCall == null)
                return false;
            return (ForegroundCall.CallState == CallState.StreamsRunning);
        }

        /// <summary>
        /// The new flag is passed to the service's MuteSpeaker as-is.
        /// </summary>
        private void ToggleSpeakerAction(object args)
        {
            ForegroundCall.IsSpeakerOn = !ForegroundCall.IsSpeakerOn;
            _linphoneService.MuteSpeaker(ForegroundCall.ActiveCall.NativeCall, ForegroundCall.IsSpeakerOn);
        }

        public ActionCommand ToggleRecordCommand
        {
            get { return new ActionCommand(ToggleRecordAction, CanToggleRecord); }
        }

        /// <summary>
        /// Recording is offered only while the foreground call is streaming.
        /// </summary>
        private bool CanToggleRecord(object arg)
        {
            if (ForegroundCall == null)
                return false;
            return (ForegroundCall.CallState == CallState.StreamsRunning);
        }

        /// <summary>
        /// Starts recording into the model's RecordedFile or stops it; if the core later reports
        /// RecordingNotSaved, OnErrorEvent clears the flag again.
        /// </summary>
        private void ToggleRecordAction(object args)
        {
            ForegroundCall.IsRecordingOn = !ForegroundCall.IsRecordingOn;
            if (ForegroundCall.IsRecordingOn)
            {
                _linphoneService.StartRecording(ForegroundCall.ActiveCall.NativeCall, ForegroundCall.RecordedFile);
            }
            else
            {
                _linphoneService.StopRecording(ForegroundCall.ActiveCall.NativeCall);
            }
        }

        public ActionCommand ToggleVideoCommand
        {
            get { return new ActionCommand(ToggleVideoAction, CanToggleVideo); }
        }

        /// <summary>
        /// Video can be toggled only while the foreground call is streaming.
        /// </summary>
        private bool CanToggleVideo(object arg)
        {
            if (ForegroundCall == null)
                return false;
            return ForegroundCall.CallState == CallState.StreamsRunning;
        }

        /// <summary>
        /// Only flips the video window's visibility and tells listeners; the call's video
        /// parameters are not changed here.
        /// </summary>
        private void ToggleVideoAction(object args)
        {
            IsVideoWindowOn = !IsVideoWindowOn; 
            VideoWindowToggled?.Invoke(this, IsVideoWindowOn);
        }

        public ActionCommand OnCallTransferCommand
        {
            get { return new ActionCommand(CallTransferAction, CanTransferCall); }
        }

        /// <summary>
        /// Transfer is allowed for a non-service foreground call that is streaming or paused.
        /// </summary>
        private bool CanTransferCall(object arg)
        {
            if (ForegroundCall == null)
                return false;
            return NotServiceCall(ForegroundCall) && (ForegroundCall.CallState == CallState.StreamsRunning || ForegroundCall.CallState == CallState.Paused);
        }

        private bool NotServiceCall(CallViewModel call)
        {
            // A remote number starting with "*" marks a service call. The comparison with false
            // also rejects a null call or number. Examples: "*98" gives false, "1001" gives true,
            // null gives false.
            return call?.RemoteNumber?.StartsWith("*", StringComparison.CurrentCulture) == false;
        }

        /// <summary>
        /// Starts a blind transfer: flags the foreground call, shows only the popup, opens the
        /// dialpad and switches its mode to Transfer. RestoreView undoes these.
        /// </summary>
        private void CallTransferAction(object args)
        {
            ForegroundCall.IsBlindTransferOn = true;
            RenderActiveCall = false;
            RenderIncomingCall = false;
            RenderActiveCallPopup = true;
            ViewActivated?.Invoke(this, NavigationType.Dialpad);
            DialCallTypeChanged?.Invoke(ForegroundCall, DialpadCallType.Transfer);
        }

        public ActionCommand StartConferenceCommand
        {
            get { return new ActionCommand(StartConferenceAction, CanStartConference); }
        }

        /// <summary>
        /// A conference needs at least two tracked calls.
        /// </summary>
        private bool CanStartConference(object arg)
        {
            return CallsCount > 1;
        }

        /// <summary>
        /// Marks every call as joining a conference, which stops StreamsRunning from moving the
        /// foreground, hides the command bar and video window, then asks the core to start it;
        /// ConferenceStarted later sets IsInConference.
        /// </summary>
        private void StartConferenceAction(object args)
        {
            lock (_callsList)
            {
                foreach (var m in _callsList)
                {
                    m.IsConferenceOn = true;
                }
            }
            ShowCommandBar = false;
            IsVideoWindowOn = false;
            VideoWindowToggled?.Invoke(this, false);
            _linphoneService.StartConference();
        }

        public ActionCommand AddCallCommand
        {
            get { return new ActionCommand(AddCallAction, CanAddCall); }
        }

        /// <summary>
        /// Another call can be added while the foreground call is streaming or paused.
        /// </summary>
        private bool CanAddCall(object arg)
        {
            if (ForegroundCall == null)
                return false;
            return ForegroundCall.CallState == CallState.StreamsRunning || ForegroundCall.CallState == CallState.Paused;
        }

        /// <summary>
        /// Shows only the popup and opens the dialpad; the dial type is not changed, so the next
        /// dial is placed as a direct call.
        /// </summary>
        private void AddCallAction(object args)
        {
            RenderActiveCallPopup = true;
            RenderActiveCall = false;
            RenderIncomingCall = false;

            ViewActivated?.Invoke(this, NavigationType.Dialpad);
        }

        public ActionCommand SendMessageCommand
        {
            get { return new ActionCommand(SendMessageAction, CanSendMessage); }
        }

        /// <summary>
        /// NotServiceCall returns false for a null call, so messaging is disabled with no
        /// foreground call.
        /// </summary>
        private bool CanSendMessage(object arg)
        {
            return NotServiceCall(ForegroundCall);
        }

        /// <summary>
        /// The receiver is the foreground call's remote username, read through the RemoteNumber
        /// facade.
        /// </summary>
        private void SendMessageAction(object args)
        {
            RenderActiveCallPopup = true;
            RenderActiveCall = false;
            RenderIncomingCall = false;

            StartChatRequest?.Invoke(this, new StartChatEventArgs() {Receiver = RemoteNumber });
        }

        public ActionCommand EndCallCommand
        {
            get { return new ActionCommand(EndCallAction, CanEndCall); }
        }

        /// <summary>
        /// Unlike the other commands, this one acts on the call passed as the command parameter,
        /// not on ForegroundCall.
        /// </summary>
        private bool CanEndCall(object arg)
        {
            return arg is CallViewModel;
        }

        /// <summary>
        /// A conference member ends the whole conference; any other call is terminated on its own
        /// with the "Call terminated" message.
        /// </summary>
        private void EndCallAction(object arg)
        {
            
            var cvm = arg as CallViewModel;
            if (cvm != null)
            {
                if(cvm.IsInConference)
                    _linphoneService.TerminateConference();
                else
                    TerminateCall(cvm, "Call terminated");
            }
         }

        /// <summary>
        /// Counted under the list lock so it can be read from any thread.
        /// </summary>
        public int CallsCount
        {
            get
            {
                lock (_callsList)
                {
                    return _callsList.Count;
                }
            }
        }

        /// <summary>
        /// Elapsed arrives on a pool thread, so the handler re-posts itself with the same arguments
        /// and returns; on the UI thread the check fails and the work runs. Without a dispatcher it
        /// runs directly on the timer thread.
        /// </summary>
        void OnUpdateCallTimer(object sender, ElapsedEventArgs e)
        {
            // call the event from dispatcher thread
            if (ServiceManager.Instance.Dispatcher != null && ServiceManager.Instance.Dispatcher.Thread != Thread.CurrentThread)
            {
                ServiceManager.Instance.Dispatcher.BeginInvoke(DispatcherPriority.Normal,
                    (EventHandler<ElapsedEventArgs>)OnUpdateCallTimer, sender, e);
                return;
            }

            // Only a notification: the Duration value itself comes from the foreground call model.
            OnPropertyChanged("Duration");
            lock (Participants)
            {
                // Each listed participant's own timer is advanced under the same lock
                // UpdateParticipants takes when it clears the list.
                foreach (ParticipantItem m in Participants)
                {
                    m.Model.UpdateCallTimer();
                }
            }
            CallTimerElapsed?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Leaves the popup: a ringing foreground call gets the incoming view, any other the active
        /// view. Any blind transfer is cancelled and the dialpad returns to Direct mode. Nothing
        /// happens without a foreground call.
        /// </summary>
        public void RestoreView()
        {
            if (ForegroundCall != null)
            {
                if (ForegroundCall.CallState == CallState.InProgress)
                {
                    RenderActiveCall = false;
                    RenderIncomingCall = true;
                }
                else
                {
                    RenderActiveCall = true;
                    RenderIncomingCall = false;
                }

                RenderActiveCallPopup = false;
                ForegroundCall.IsBlindTransferOn = false;
                DialCallTypeChanged?.Invoke(ForegroundCall, DialpadCallType.Direct);
            }
        }

        /// <summary>
        /// Gets a value indicating whether this instance has service call.
        /// </summary>
        /// <returns><c>true</c> if this instance has service call; otherwise, <c>false</c>.</returns>
        /// <param name="dial">Dial.</param>
        public bool HasActiveServiceCall(string dial)
        {
            // True when any tracked call's remote username starts with "*", or when the number
            // being dialled starts with "*" and some call is already active. Examples: no calls
            // and "*98" gives false; one call to "1001" and "*98" gives true.
            lock (_callsList)
            {
                return _callsList.FirstOrDefault(c => c.ActiveCall.Remote.Username.StartsWith("*")) != null ||
                       dial.StartsWith("*")&& _callsList.Count>0;
            }
        }

        /// <summary>
        /// The sender is the other call chosen for the attended transfer; the foreground call is
        /// transferred to it.
        /// </summary>
        private void CallAttendedTransfer(object sender, EventArgs e)
        {
            CallViewModel otherCvm = sender as CallViewModel;
            if (otherCvm != null)
                _linphoneService.AttendedTransferCall(ForegroundCall.ActiveCall.NativeCall, otherCvm.ActiveCall.NativeCall);
        }

        /// <summary>
        /// Raised by a call model when the user hangs up; terminates it with the "Call Ended"
        /// message, and the End state event later removes it.
        /// </summary>
        private void CallTerminated(object sender, EventArgs e)
        {
            var cvm = sender as CallViewModel;
            if (cvm != null)
            {
                TerminateCall(cvm, "Call Ended");
            }
        }
    }
}
