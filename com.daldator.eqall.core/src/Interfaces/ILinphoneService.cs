/*
 * Declares the engine-facing service as a set of events and methods. The events report
 * registration, subscription, publish, call, device, media and chat changes. The methods are
 * grouped as lines and presence, engine configuration, devices and video, calls, and chat. Lines
 * are addressed through LinphoneConfiguration or Account, while engine objects such as Event and
 * linphone.Call pass straight through. Several events use delegate types nested in the
 * LinphoneService class, so the interface depends on that class. Both the Model and linphone
 * namespaces are imported and each declares a Call type, which is why call parameters name their
 * namespace.
 */
using System;
using System.Collections.Generic;
using com.daldator.eqall.core.Enums;
using com.daldator.eqall.core.Events;
using com.daldator.eqall.core.linphone;
using com.daldator.eqall.core.Model;
using com.daldator.eqall.core.Services;

namespace com.daldator.eqall.core.Interfaces
{
    /// <summary>
    /// The SIP and media engine as the program sees it: lines, subscriptions, calls, devices and
    /// media settings. Events are raised on the engine's own thread.
    /// </summary>
    public interface ILinphoneService : IECallservice
    {
        string CoreConfigPath { get; set; }
        /// <summary>
        /// Although named like a method, this is a read-only property.
        /// </summary>
        int GetActiveCallsCount { get; }
        bool VCardSupported { get; }

        bool IsNetworkReachable();
        bool CanMakeVideoCall();
        void SetLogLevel(LogLevel level);

        /// <summary>
        /// Events typed with LinphoneService delegates use the argument lists declared there. The
        /// EventHandler&lt;T&gt; events further down pass a sender and one argument.
        /// </summary>
        event LinphoneService.GlobalStateChangedDelegate GlobalStateChangedEvent;
        event LinphoneService.NetworkReachabilityChanged NetworkReachableEvent;
        event LinphoneService.DialogReceivedDelegate DialogReceivedEvent;
        event LinphoneService.PresenceReceivedDelegate PresenceReceivedEvent;
        event LinphoneService.SubscriptionStateChangedDelegate SubscriptionStateChangedEvent;
        event LinphoneService.PublishStateChangedDelegate PublishStateChangedEvent;
        event LinphoneService.RegistrationStateChangedDelegate RegistrationStateChangedEvent;
        event LinphoneService.MWIReceivedDelegate OnMWIReceivedEvent;
        event LinphoneService.EventNotificationDelegate NotifyReceivedEvent;
        /// <summary>
        /// These four events share EventNotificationDelegate with NotifyReceivedEvent, so one
        /// handler method can serve subscription and publish creation and destruction alike.
        /// </summary>
        event LinphoneService.EventNotificationDelegate SubscriptionCreatedEvent;
        event LinphoneService.EventNotificationDelegate SubscriptionDestroyedEvent;
        event LinphoneService.EventNotificationDelegate PublishCreatedEvent;
        event LinphoneService.EventNotificationDelegate PublishDestroyedEvent;
        event LinphoneService.CallStateChangedDelegate CallStateChangedEvent;
        event LinphoneService.ErrorDelegate ErrorEvent;
        event LinphoneService.CameraMuteDelegate OnCameraMuteEvent;
        event EventHandler<DeviceChangedEventArgs> DeviceChanged;
        /// <summary>
        /// Both carry a LinphoneConfiguration, the same type Register takes, to tell which line the
        /// result concerns.
        /// </summary>
        event EventHandler<LinphoneConfiguration> RegistrationStartFailed;
        event EventHandler<LinphoneConfiguration> RegistrationStartSucceeded;
        event EventHandler<OnHoldStateChangedEventArgs> OnHoldStateChangedEvent;
        /// <summary>
        /// Conference start and end pass the Conference object itself as the argument.
        /// </summary>
        event EventHandler<Conference> OnConferenceStarted;
        event EventHandler<Conference> OnConferenceEnded;
        event EventHandler<CallStatsEventArgs> CallStatisticsChangedEvent;
        /// <summary>
        /// A message state change passes the ChatMessage as its argument, while received messages
        /// and composing notices use LinphoneService delegates.
        /// </summary>
        event EventHandler<ChatMessage> ChatMessageStateChangedEvent;
        event LinphoneService.MessageReceivedDelegate ChatMessageReceivedEvent;
        event LinphoneService.ComposingDelegate RemoteComposingEvent;

        // Lines, subscriptions and presence
        void Register(LinphoneConfiguration cfg);
        /// <summary>
        /// Register, Unregister and SetDefaultProxy work on a LinphoneConfiguration, whereas
        /// RemoveConfigurations works on an account id string.
        /// </summary>
        void Unregister(LinphoneConfiguration cfg);
        void SetDefaultProxy(LinphoneConfiguration cfg);
        void RemoveConfigurations(string accountId);
        void SubscribeForService(string resource, string eventName, Account account);
        /// <summary>
        /// Unsubscribing takes the engine Event, the same type the subscription events carry, not
        /// the resource and event name that subscribing takes.
        /// </summary>
        void UnsubscribeFromService(Event ev, Account account);
        void PublishPresenceStatus(Account account, PresenceBasicStatus basic, string status, string priority);
        /// <summary>
        /// Unlike PublishPresenceStatus, this also takes an existing presence Event and a tuple id.
        /// </summary>
        void UpdatePresenceStatus(Account account, Event presenceEvent, PresenceBasicStatus basic, string status, string tupleId, string priority);

        // Engine configuration
        bool UpdateCodecsAccessibility(Account account, CodecType type);
        /// <summary>
        /// The codec methods take an Account and a CodecType that chooses audio or video. Only
        /// UpdateCodecsAccessibility returns a result.
        /// </summary>
        void UpdateNativeCodecs(Account account, CodecType type);
        void FillCodecsList(Account account, CodecType type);
        void UpdateNetworkingParameters(Account account);
        void configureFmtpCodec();
        void SendDtmfAsTelephoneEvent(bool enable);
        void SendDtmfAsSipInfo(bool enable);
        void SetLineAppearance(bool enable);
        /// <summary>
        /// Takes whether secure media is mandatory together with the encryption kind, the same pair
        /// that Account keeps as MandatorySecure and MediaEncryptionType.
        /// </summary>
        void UpdateMediaEncryption(bool mandatorySecure, MediaEncryption encryption);
        void UpdateMediaSettings(Account account);
        /// <summary>
        /// RTCP feedback is set on a single LinphoneConfiguration, not on an Account like most
        /// settings in this group.
        /// </summary>
        void SetRTCPFeedback(AVPFMode mode, LinphoneConfiguration cfg);
        void SetMicrophoneGain(float gain);
        void SetSpeakerVolume(float volume);

        // Devices and video windows
        void SetCamera(string deviceId);
        /// <summary>
        /// Devices are chosen by id string and read back as Device objects; SetCamera above works
        /// the same way.
        /// </summary>
        void SetCaptureDevice(string deviceId);
        void SetSpeakerDevice(string deviceId);
        void SetRingerDevice(string deviceId);
        void SetMediaDevice(string deviceId);
        List<Device> GetAvailableCameras();
        List<Device> GetAvailableMicrophones();
        List<Device> GetAvailableSpeakers();
        Device GetSelectedCamera();
        Device GetSelectedMicrophone();
        Device GetSelectedSpeaker();
        Device GetSelectedRingerDevice();
        Device GetSelectedMediaDevice();
        /// <summary>
        /// The video output and the self preview each take a native window handle as an IntPtr,
        /// plus a release flag.
        /// </summary>
        void SetVideoCallWindowHandle(IntPtr hwnd, bool release);
        void SetVideoPreviewWindowHandle(IntPtr hwnd, bool release);
        void EnableSelfView(bool enable);
        void SwitchSelfVideo();

        // Calls
        void MakeCall(Account account, string destination, bool videoOn, bool lowBandwidth, bool earlyMedia, bool videoAutoStart);
        /// <summary>
        /// Transfer and intercept take destination strings, whereas AttendedTransferCall further
        /// down joins two existing engine calls.
        /// </summary>
        void TransferCall(string destination);
        void InterceptCall(string destination, string replaces);
        /// <summary>
        /// Accepting needs the Account as well as the engine call, and takes the same low-bandwidth
        /// and early-media flags as MakeCall.
        /// </summary>
        void AcceptCall(Account account, linphone.Call call, bool lowBandwidth, bool earlyMedia, bool withVideo);
        void DeclineCall(linphone.Call call);
        void TerminateCall(linphone.Call call, string message);
        void PauseCall(linphone.Call call);
        void ResumeCall(linphone.Call call);
        void MuteCall(linphone.Call call, bool muted);
        void MuteSpeaker(linphone.Call call, bool muted);
        void StartRecording(linphone.Call call, string filePath);
        void StopRecording(linphone.Call call);
        void AttendedTransferCall(linphone.Call call, linphone.Call target);
        void HandleRemoteCallUpdate(linphone.Call call);
        void StartConference();
        void TerminateConference();
        /// <summary>
        /// PlayDtmf takes a duration in milliseconds and no call; SendDtmf takes a call instead.
        /// </summary>
        void PlayDtmf(char digit, int durationMs);
        /// <summary>
        /// This is the only call method that takes the program's Model.Call rather than the engine
        /// call; Model.Call exposes the engine call as NativeCall.
        /// </summary>
        void SendDtmf(Model.Call call, char digit);

        // Chat
        void SendChatMessage(Account account, string remoteUri, ChatMessage message);
        /// <summary>
        /// Chat sending is addressed by Account and remote URI string, not by Chat, and composing
        /// notices use the same pair.
        /// </summary>
        void SendComposing(Account account, string remoteUri);
    }
}
