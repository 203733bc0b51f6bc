/*
 * Wraps SipEngine.Core for the rest of the program. Start builds the engine from its config file
 * and hooks every engine callback. Register turns each LinphoneConfiguration into a Line holding
 * an engine proxy config, and callbacks later find their Line again by that proxy to learn the
 * account. Engine calls, subscriptions and publishes, conferences and outgoing chat messages are
 * each wrapped in a program object, kept in a dictionary keyed by the engine object so repeated
 * callbacks reuse the same instance. The line list and all of these maps are changed only under
 * _lock. Apart from the null-checked properties, the methods use _core directly and so depend on
 * Start having run.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using com.daldator.eqall.core.Enums;
using com.daldator.eqall.core.Events;
using com.daldator.eqall.core.Interfaces;
using com.daldator.eqall.core.linphone;
using com.daldator.eqall.core.Model;
using log4net;
using EngineCall = com.daldator.eqall.core.linphone.Call;
using ModelCall = com.daldator.eqall.core.Model.Call;

[assembly: InternalsVisibleTo("eQall.Tests")]

namespace com.daldator.eqall.core.Services
{
    /// <summary>
    /// The program's side of the SIP and media engine. It keeps one wrapper per engine object and
    /// one program call per engine call, maps the engine's states to the program's, and raises its
    /// events on the engine's thread.
    /// </summary>
    public class LinphoneService : ILinphoneService
    {
        public delegate void GlobalStateChangedDelegate(GlobalState state);
        public delegate void NetworkReachabilityChanged(bool reachable);
        public delegate void DialogReceivedDelegate(DialogEventArgs args);
        public delegate void PresenceReceivedDelegate(PresenceEventArgs args);
        public delegate void SubscriptionStateChangedDelegate(SubscriptionStateChangedArgs args);
        public delegate void PublishStateChangedDelegate(PublishStateChangedArgs args);
        /// <summary>
        /// Carries the line's wrapper, the state converted by its number, a Reason taken from the
        /// SIP code, and the AccountId of the line.
        /// </summary>
        public delegate void RegistrationStateChangedDelegate(ProxyConfig cfg, RegistrationState state, Reason reason, string accountId);
        public delegate void MWIReceivedDelegate(MWIEventArgs args);
        public delegate void EventNotificationDelegate(EventNotificationArgs args);
        public delegate void CallStateChangedDelegate(ModelCall call);
        public delegate void ErrorDelegate(object sender, string message, LinphoneErrorCode code);
        public delegate void CameraMuteDelegate(CameraMuteEventArgs e);
        public delegate void MessageReceivedDelegate(Account account, string fromUser, string fromDomain, string text, MessageContentType type);
        public delegate void ComposingDelegate(Account account, string fromUser, string fromDomain, bool composing);

        private static readonly ILog LOG = LogManager.GetLogger(typeof(LinphoneService));
        /// <summary>
        /// Namespace of dialog-info bodies, used to find dialog elements and their state.
        /// </summary>
        private static readonly XNamespace DialogNs = "urn:ietf:params:xml:ns:dialog-info";
        /// <summary>
        /// Namespace used both to read PIDF presence bodies and to build the ones that are
        /// published.
        /// </summary>
        private static readonly XNamespace PidfNs = "urn:ietf:params:xml:ns:pidf";

        /// <summary>A registered line: the configuration it was given and the engine's proxy config.</summary>
        private class Line
        {
            public string AccountId;
            /// <summary>
            /// The configuration from the most recent Register call for this account.
            /// </summary>
            public LinphoneConfiguration Config;
            public SipEngine.ProxyConfig Native;
            /// <summary>
            /// Created once per line and passed to every registration event, so handlers see the
            /// same instance each time.
            /// </summary>
            public ProxyConfig Wrapper;
        }

        private readonly ServiceManagerBase _manager;
        private readonly object _lock = new object();
        private readonly List<Line> _lines = new List<Line>();
        /// <summary>
        /// Outgoing calls are added by Invite and incoming ones by the state handler; an entry is
        /// removed when the engine reports Released.
        /// </summary>
        private readonly Dictionary<SipEngine.Call, ModelCall> _calls = new Dictionary<SipEngine.Call, ModelCall>();
        /// <summary>
        /// Subscriptions and publishes; an entry is dropped on Terminated, Cleared or Error.
        /// </summary>
        private readonly Dictionary<SipEngine.SipEvent, Event> _events = new Dictionary<SipEngine.SipEvent, Event>();
        private readonly Dictionary<SipEngine.Conference, Conference> _conferences = new Dictionary<SipEngine.Conference, Conference>();
        /// <summary>
        /// Outgoing messages still waiting for Delivered or NotDelivered.
        /// </summary>
        private readonly Dictionary<SipEngine.ChatMessage, ChatMessage> _messages = new Dictionary<SipEngine.ChatMessage, ChatMessage>();
        /// <summary>
        /// Null until the first Start; Stop does not clear it.
        /// </summary>
        private SipEngine.Core _core;

        public LinphoneService(ServiceManagerBase manager)
        {
            _manager = manager;
            // Starts out as stopped, so the first Start goes ahead.
            IsStopped = true;
        }

        public event EventHandler ServiceStarted;
        public event EventHandler ServiceStopped;
        public event GlobalStateChangedDelegate GlobalStateChangedEvent;
        public event NetworkReachabilityChanged NetworkReachableEvent;
        public event DialogReceivedDelegate DialogReceivedEvent;
        public event PresenceReceivedDelegate PresenceReceivedEvent;
        public event SubscriptionStateChangedDelegate SubscriptionStateChangedEvent;
        public event PublishStateChangedDelegate PublishStateChangedEvent;
        public event RegistrationStateChangedDelegate RegistrationStateChangedEvent;
        public event MWIReceivedDelegate OnMWIReceivedEvent;
        public event EventNotificationDelegate NotifyReceivedEvent;
        public event EventNotificationDelegate SubscriptionCreatedEvent;
        public event EventNotificationDelegate SubscriptionDestroyedEvent;
        public event EventNotificationDelegate PublishCreatedEvent;
        public event EventNotificationDelegate PublishDestroyedEvent;
        public event CallStateChangedDelegate CallStateChangedEvent;
        public event ErrorDelegate ErrorEvent;
        public event CameraMuteDelegate OnCameraMuteEvent;
        public event EventHandler<DeviceChangedEventArgs> DeviceChanged;
        public event EventHandler<LinphoneConfiguration> RegistrationStartFailed;
        public event EventHandler<LinphoneConfiguration> RegistrationStartSucceeded;
        public event EventHandler<OnHoldStateChangedEventArgs> OnHoldStateChangedEvent;
        public event EventHandler<Conference> OnConferenceStarted;
        public event EventHandler<Conference> OnConferenceEnded;
        public event EventHandler<CallStatsEventArgs> CallStatisticsChangedEvent;
        public event EventHandler<ChatMessage> ChatMessageStateChangedEvent;
        public event MessageReceivedDelegate ChatMessageReceivedEvent;
        public event ComposingDelegate RemoteComposingEvent;

        public bool IsStopped { get; private set; }

        /// <summary>The engine's own config file. Empty means the default file in the storage folder.</summary>
        public string CoreConfigPath { get; set; }

        /// <summary>Calls the engine still holds, ended ones excluded.</summary>
        public int GetActiveCallsCount => _core?.Calls.Count(c => c.State != SipEngine.CallStatus.End && c.State != SipEngine.CallStatus.Error) ?? 0;

        public bool VCardSupported => _core?.VcardSupported ?? false;

        /// <summary>The engine, for the sound service.</summary>
        internal SipEngine.Core Core => _core;

        #region Life cycle

        public bool Start()
        {
            // Calling Start while running does nothing and reports success.
            if (!IsStopped)
                return true;
            // The default path is stored, so later Starts reuse it.
            if (string.IsNullOrEmpty(CoreConfigPath))
                CoreConfigPath = _manager.BuildStoragePath("linphonerc");
            // Each Start after a Stop builds a new engine and hooks its callbacks.
            _core = new SipEngine.Core(CoreConfigPath);
            _core.GlobalStateChanged += OnEngineGlobalStateChanged;
            _core.NetworkReachabilityChanged += OnEngineNetworkReachabilityChanged;
            _core.RegistrationStateChanged += OnEngineRegistrationStateChanged;
            _core.CallStateChanged += OnEngineCallStateChanged;
            _core.CallStatsUpdated += OnEngineCallStatsUpdated;
            _core.CameraMuted += OnEngineCameraMuted;
            _core.ConferenceStateChanged += OnEngineConferenceStateChanged;
            _core.SubscriptionStateChanged += OnEngineSubscriptionStateChanged;
            _core.PublishStateChanged += OnEnginePublishStateChanged;
            _core.NotifyReceived += OnEngineNotifyReceived;
            _core.MessageReceived += OnEngineMessageReceived;
            _core.MessageStateChanged += OnEngineMessageStateChanged;
            _core.IsComposingReceived += OnEngineIsComposingReceived;
            // The handlers are attached before the engine starts, so callbacks raised during
            // start-up reach them.
            _core.Start();
            IsStopped = false;
            LOG.Info("Engine started with " + CoreConfigPath);
            ServiceStarted?.Invoke(this, EventArgs.Empty);
            return true;
        }

        public bool Stop()
        {
            if (IsStopped)
                return true;
            _core.Stop();
            IsStopped = true;
            LOG.Info("Engine stopped");
            ServiceStopped?.Invoke(this, EventArgs.Empty);
            return true;
        }

        public bool IsNetworkReachable()
        {
            return _core?.NetworkReachable ?? false;
        }

        public bool CanMakeVideoCall()
        {
            // Needs at least one camera and at least one enabled video payload type.
            return _core.VideoDevices.Count > 0 && _core.VideoPayloadTypes.Any(p => p.Enabled);
        }

        public void SetLogLevel(LogLevel level)
        {
            // The level is stored by its enum name and written to the engine's config file.
            _core.LogLevel = level.ToString();
            _core.SaveConfig();
        }

        private void OnEngineGlobalStateChanged(SipEngine.CoreState state)
        {
            // Passed through by its numeric value, so GlobalState must keep the engine's
            // numbering.
            GlobalStateChangedEvent?.Invoke((GlobalState)(int)state);
        }

        private void OnEngineNetworkReachabilityChanged(bool reachable)
        {
            NetworkReachableEvent?.Invoke(reachable);
        }

        #endregion

        #region Lines

        private Line FindLine(string accountId)
        {
            lock (_lock)
                return _lines.FirstOrDefault(l => l.AccountId == accountId);
        }

        private Line FindLine(SipEngine.ProxyConfig native)
        {
            lock (_lock)
                return _lines.FirstOrDefault(l => l.Native == native);
        }

        /// <summary>
        /// The line whose proxy is the engine's default, else the first line registered; null when
        /// there is none.
        /// </summary>
        private Line DefaultLine()
        {
            lock (_lock)
                return _lines.FirstOrDefault(l => l.Native == _core.DefaultProxy) ?? _lines.FirstOrDefault();
        }

        private Account FindAccount(Line line)
        {
            return line == null ? null : _manager.AccountService.FindAccount(line.AccountId);
        }

        /// <summary>
        /// Fills the line's proxy config from the configuration and registers it. The very
        /// configuration instance is handed back in RegistrationStartSucceeded/Failed.
        /// </summary>
        public void Register(LinphoneConfiguration cfg)
        {
            // One line per AccountId, so registering again updates the same proxy config instead
            // of adding another.
            Line line = FindLine(cfg.AccountId);
            if (line == null)
            {
                var native = new SipEngine.ProxyConfig();
                line = new Line { AccountId = cfg.AccountId, Native = native, Wrapper = new ProxyConfig(native) };
                lock (_lock)
                    _lines.Add(line);
            }
            line.Config = cfg;
            SipEngine.ProxyConfig proxy = line.Native;
            // The identity's domain is the proxy host.
            proxy.Identity = new SipEngine.SipAddress { User = cfg.Username, Domain = cfg.ProxyHost, DisplayName = cfg.DisplayName };
            proxy.ServerHost = cfg.ProxyHost;
            proxy.ServerPort = cfg.ProxyPort;
            // A null transport falls back to UDP.
            proxy.Transport = cfg.Transport ?? "UDP";
            // The route is host:port; for example address "outbound" with port 5080 gives
            // "outbound:5080". With no address, no route is set.
            proxy.Route = string.IsNullOrEmpty(cfg.OutboundProxyAddress) ? null : cfg.OutboundProxyAddress + ":" + cfg.OutboundProxyPort;
            proxy.Expires = cfg.Expires;
            // With no AuthID, the username is used to authenticate.
            proxy.AuthUser = string.IsNullOrEmpty(cfg.AuthID) ? cfg.Username : cfg.AuthID;
            proxy.Realm = cfg.Realm;
            proxy.Password = cfg.Password;
            proxy.Avpf = cfg.EnableAVPF ? SipEngine.AvpfMode.Enabled : SipEngine.AvpfMode.Disabled;
            // The port is appended to the STUN address as it is; both STUN settings are needed, or
            // no STUN server is set.
            proxy.StunServer = cfg.EnableSTUN && !string.IsNullOrEmpty(cfg.STUNAddress) ? cfg.STUNAddress + ":" + cfg.STUNPort : null;
            try
            {
                // Only an ArgumentException is handled. The line stays in the list and keeps its
                // proxy config even when the engine refuses it.
                _core.Register(proxy);
            }
            catch (ArgumentException ex)
            {
                LOG.Error($"Register {cfg.Username}@{cfg.ProxyHost}:{cfg.ProxyPort} refused: {ex.Message}");
                ErrorEvent?.Invoke(this, ex.Message, LinphoneErrorCode.CONFIGURATION_ERROR_TRANSPORT);
                RegistrationStartFailed?.Invoke(this, cfg);
                return;
            }
            // A primary configuration becomes the engine's default proxy only after the engine
            // accepted it.
            if (cfg.IsPrimary)
                _core.DefaultProxy = proxy;
            RegistrationStartSucceeded?.Invoke(this, cfg);
        }

        public void Unregister(LinphoneConfiguration cfg)
        {
            Line line = FindLine(cfg.AccountId);
            // The line stays in the list; only RemoveConfigurations drops it.
            if (line != null)
                _core.Unregister(line.Native);
        }

        public void SetDefaultProxy(LinphoneConfiguration cfg)
        {
            Line line = FindLine(cfg.AccountId);
            if (line != null)
                _core.DefaultProxy = line.Native;
        }

        public void RemoveConfigurations(string accountId)
        {
            Line line = FindLine(accountId);
            if (line == null)
                return;
            _core.RemoveProxy(line.Native);
            lock (_lock)
                _lines.Remove(line);
        }

        private void OnEngineRegistrationStateChanged(SipEngine.ProxyConfig native, SipEngine.RegistrationStatus state, int code)
        {
            // Proxy configs that did not come from Register have no line, and their registration
            // changes are not reported.
            Line line = FindLine(native);
            if (line == null)
                return;
            // The state is converted by its numeric value, so RegistrationState must keep the
            // engine's numbering.
            RegistrationStateChangedEvent?.Invoke(line.Wrapper, (RegistrationState)(int)state, ToReason(code), line.AccountId);
        }

        /// <summary>
        /// Maps a SIP status to a Reason: 0 and 200 give None, 407 gives Unauthorized, and a code
        /// that is not listed, such as 480, gives Unknown.
        /// </summary>
        private static Reason ToReason(int sipCode)
        {
            switch (sipCode)
            {
                case 0:
                case 200:
                    return Reason.None;
                case 401:
                case 407:
                    return Reason.Unauthorized;
                case 403:
                    return Reason.Forbidden;
                case 404:
                    return Reason.NotFound;
                case 408:
                    return Reason.NotAnswered;
                case 486:
                case 600:
                    return Reason.Busy;
                case 603:
                    return Reason.Declined;
                case 503:
                    return Reason.IOError;
                default:
                    return Reason.Unknown;
            }
        }

        #endregion

        #region Subscriptions, NOTIFY and presence

        /// <summary>
        /// Returns the stored wrapper when the engine event is already known, so subscribers and
        /// later callbacks share one Event; accountId is used only when the wrapper is first
        /// created.
        /// </summary>
        private Event WrapEvent(SipEngine.SipEvent native, string accountId)
        {
            lock (_lock)
            {
                Event ev;
                if (!_events.TryGetValue(native, out ev))
                {
                    ev = new Event(native, accountId);
                    _events[native] = ev;
                }
                return ev;
            }
        }

        private void DropEvent(SipEngine.SipEvent native)
        {
            lock (_lock)
                _events.Remove(native);
        }

        /// <summary>Subscribes the line of the account to eventName ("dialog", "message-summary", "presence") of resource@domain.</summary>
        public void SubscribeForService(string resource, string eventName, Account account)
        {
            Line line = FindLine(account.AccountID);
            if (line == null)
            {
                // Without a line the request is only logged; no event is raised.
                LOG.Warn($"No line for {account.AccountID}, {eventName} of {resource} not subscribed");
                return;
            }
            SipEngine.SipEvent native = _core.Subscribe(line.Native, $"sip:{resource}@{account.DefaultDomain}", eventName, 3600);
            SubscriptionCreatedEvent?.Invoke(new EventNotificationArgs { EventOrigin = WrapEvent(native, line.AccountId), AccountId = line.AccountId });
        }

        public void UnsubscribeFromService(Event ev, Account account)
        {
            if (ev == null)
                return;
            // A publish is unpublished and anything else is unsubscribed; the map entry is dropped
            // later, when the engine reports the final state.
            if (ev.Native.IsPublish)
                _core.Unpublish(ev.Native);
            else
                _core.Unsubscribe(ev.Native);
        }

        private void OnEngineSubscriptionStateChanged(SipEngine.SipEvent native, SipEngine.SubscriptionStatus status)
        {
            // A state change for an engine event not seen before gets a new wrapper; its AccountId
            // is null when the proxy has no line.
            Event ev = WrapEvent(native, FindLine(native.Proxy)?.AccountId);
            SubscriptionState state;
            switch (status)
            {
                case SipEngine.SubscriptionStatus.OutgoingProgress: state = SubscriptionState.Outgoing_Progress; break;
                case SipEngine.SubscriptionStatus.IncomingReceived: state = SubscriptionState.Incoming_Received; break;
                case SipEngine.SubscriptionStatus.Active: state = SubscriptionState.Active; break;
                case SipEngine.SubscriptionStatus.Terminated: state = SubscriptionState.Terminated; break;
                case SipEngine.SubscriptionStatus.Error: state = SubscriptionState.Error; break;
                default: state = SubscriptionState.None; break;
            }
            SubscriptionStateChangedEvent?.Invoke(new SubscriptionStateChangedArgs { EventOrigin = ev, State = state, Username = ev.Resource.Username });
            // After the drop, a later callback for the same engine event would make a new wrapper.
            if (state == SubscriptionState.Terminated || state == SubscriptionState.Error)
            {
                DropEvent(native);
                SubscriptionDestroyedEvent?.Invoke(new EventNotificationArgs { EventOrigin = ev, AccountId = ev.AccountId });
            }
        }

        /// <summary>
        /// Every NOTIFY is reported; dialog, message-summary and presence bodies are read and
        /// reported as their own events too.
        /// </summary>
        private void OnEngineNotifyReceived(SipEngine.SipEvent native, string contentType, string body)
        {
            Line line = FindLine(native.Proxy);
            bool known;
            lock (_lock)
                known = _events.ContainsKey(native);
            // Known events reuse their stored wrapper, where the null account is ignored; unknown
            // ones get a wrapper that is not stored.
            Event ev = known ? WrapEvent(native, null) : new Event(native, line?.AccountId);
            NotifyReceivedEvent?.Invoke(new EventNotificationArgs { EventOrigin = ev, AccountId = ev.AccountId });
            // Only XML parse errors are caught and logged, after NotifyReceivedEvent has already
            // been raised.
            try
            {
                switch (native.Name)
                {
                    case "dialog":
                        DialogReceivedEvent?.Invoke(ParseDialogInfo(ev, body));
                        break;
                    case "message-summary":
                        OnMWIReceivedEvent?.Invoke(new MWIEventArgs { EventOrigin = ev, UnreadMessages = ParseMessageSummary(body) });
                        break;
                    case "presence":
                        PresenceReceivedEvent?.Invoke(ParsePresence(ev, body));
                        break;
                }
            }
            catch (System.Xml.XmlException ex)
            {
                LOG.Warn($"Bad {native.Name} NOTIFY body: {ex.Message}");
            }
        }

        /// <summary>
        /// dialog-info+xml: the resource is the user part of the entity; the first dialog that
        /// has not ended gives state, direction and call id. No dialog means the line is free.
        /// </summary>
        private static DialogEventArgs ParseDialogInfo(Event ev, string body)
        {
            XElement root = XDocument.Parse(body).Root;
            string entity = (string)root.Attribute("entity");
            // When the entity cannot be parsed into an address, the subscription's resource is
            // used instead.
            SipEngine.SipAddress entityAddress = SipEngine.SipAddress.Parse(entity);
            var args = new DialogEventArgs
            {
                EventOrigin = ev,
                Resource = entityAddress?.User ?? ev.Resource.Username,
                State = DialogState.NotOccupied,
                Direction = DialogStateDirection.None,
                CallId = "0"
            };
            List<XElement> dialogs = root.Elements(DialogNs + "dialog").ToList();
            // For example, a terminated dialog followed by a confirmed one gives Confirmed. When
            // every dialog has ended, the first one is used and the state becomes Terminated.
            XElement dialog = dialogs.FirstOrDefault(d => (string)d.Element(DialogNs + "state") != "terminated") ?? dialogs.FirstOrDefault();
            if (dialog == null)
                return args;
            // A state string that is not listed leaves the state as NotOccupied.
            switch (((string)dialog.Element(DialogNs + "state") ?? "").Trim())
            {
                case "trying": args.State = DialogState.Trying; break;
                case "proceeding": args.State = DialogState.Proceeding; break;
                case "early": args.State = DialogState.Early; break;
                case "confirmed": args.State = DialogState.Confirmed; break;
                case "terminated": args.State = DialogState.Terminated; break;
            }
            switch ((string)dialog.Attribute("direction"))
            {
                case "initiator": args.Direction = DialogStateDirection.Initiator; break;
                case "recipient": args.Direction = DialogStateDirection.Recipient; break;
            }
            args.CallId = (string)dialog.Attribute("call-id") ?? "0";
            return args;
        }

        /// <summary>simple-message-summary: the new voice messages of "Voice-Message: new/old".</summary>
        private static int ParseMessageSummary(string body)
        {
            // Reads the number before the slash on a line that starts with Voice-Message:
            // "Voice-Message: 2/8 (0/1)" gives 2. A body without such a line gives 0.
            Match m = Regex.Match(body ?? "", @"^Voice-Message:\s*(\d+)\s*/", RegexOptions.Multiline | RegexOptions.IgnoreCase);
            return m.Success ? int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture) : 0;
        }

        /// <summary>pidf+xml: the note of the first tuple, else Online/Offline from its basic status.</summary>
        private static PresenceEventArgs ParsePresence(Event ev, string body)
        {
            // Only the first tuple is read. A body without a tuple gives no note and no basic
            // status, so the result is "Offline".
            XElement tuple = XDocument.Parse(body).Root.Element(PidfNs + "tuple");
            string basic = (string)tuple?.Element(PidfNs + "status")?.Element(PidfNs + "basic");
            string note = (string)tuple?.Element(PidfNs + "note");
            return new PresenceEventArgs
            {
                EventOrigin = ev,
                Extension = ev.Resource.Username,
                OnlineStatus = !string.IsNullOrEmpty(note) ? note : (basic == "open" ? "Online" : "Offline")
            };
        }

        private static string BuildPidf(Address entity, string tupleId, PresenceBasicStatus basic, string status, string priority)
        {
            // One tuple carrying the id, basic open or closed, a contact with the priority, and
            // the status text as its note.
            return new XDocument(new XElement(PidfNs + "presence",
                new XAttribute("entity", entity.ToString()),
                new XElement(PidfNs + "tuple", new XAttribute("id", tupleId),
                    new XElement(PidfNs + "status", new XElement(PidfNs + "basic", basic == PresenceBasicStatus.Open ? "open" : "closed")),
                    new XElement(PidfNs + "contact", new XAttribute("priority", priority), entity.ToString()),
                    new XElement(PidfNs + "note", status)))).ToString();
        }

        public void PublishPresenceStatus(Account account, PresenceBasicStatus basic, string status, string priority)
        {
            Line line = FindLine(account.AccountID);
            if (line == null)
                return;
            // "t" followed by the first 8 hex digits of a new GUID. It is handed out in
            // PublishCreatedEvent, and UpdatePresenceStatus takes it back.
            string tupleId = "t" + Guid.NewGuid().ToString("N").Substring(0, 8);
            string body = BuildPidf(line.Wrapper.IdentityAddress, tupleId, basic, status, priority);
            SipEngine.SipEvent native = _core.Publish(line.Native, "presence", 3600, "application/pidf+xml", body);
            PublishCreatedEvent?.Invoke(new EventNotificationArgs { EventOrigin = WrapEvent(native, line.AccountId), AccountId = line.AccountId, TupleId = tupleId });
        }

        public void UpdatePresenceStatus(Account account, Event presenceEvent, PresenceBasicStatus basic, string status, string tupleId, string priority)
        {
            Line line = FindLine(account.AccountID);
            if (line == null || presenceEvent == null)
                return;
            // The published body is replaced on the existing publish, keeping the tuple id the
            // caller passes in.
            _core.UpdatePublish(presenceEvent.Native, "application/pidf+xml", BuildPidf(line.Wrapper.IdentityAddress, tupleId, basic, status, priority));
        }

        private void OnEnginePublishStateChanged(SipEngine.SipEvent native, SipEngine.PublishStatus status)
        {
            Event ev = WrapEvent(native, FindLine(native.Proxy)?.AccountId);
            // Converted by numeric value, so PublishState must keep the engine's numbering.
            var state = (PublishState)(int)status;
            PublishStateChangedEvent?.Invoke(new PublishStateChangedArgs { EventOrigin = ev, State = state });
            if (state == PublishState.Cleared || state == PublishState.Error)
            {
                DropEvent(native);
                PublishDestroyedEvent?.Invoke(new EventNotificationArgs { EventOrigin = ev, AccountId = ev.AccountId });
            }
        }

        #endregion

        #region Engine configuration

        private List<SipEngine.PayloadType> PayloadTypes(CodecType type)
        {
            return type == CodecType.Audio ? _core.AudioPayloadTypes : _core.VideoPayloadTypes;
        }

        private static List<CodecInfo> Codecs(Account account, CodecType type)
        {
            return type == CodecType.Audio ? account.AudioCodecsList : account.VideoCodecsList;
        }

        private static bool Matches(CodecInfo codec, SipEngine.PayloadType pt)
        {
            // The name is compared without case and the clock rate must be equal: "OPUS" at 48000
            // matches an engine opus at 48000, but not one at 16000.
            return string.Equals(codec.CodecName, pt.MimeType, StringComparison.OrdinalIgnoreCase) && codec.Rate == pt.ClockRate;
        }

        /// <summary>
        /// Marks which of the line's codecs the engine offers and turns the engine's payload types
        /// on or off by the line's choice. True when the engine and the list were already in step.
        /// </summary>
        public bool UpdateCodecsAccessibility(Account account, CodecType type)
        {
            bool changed = false;
            foreach (CodecInfo codec in Codecs(account, type))
            {
                SipEngine.PayloadType pt = PayloadTypes(type).FirstOrDefault(p => Matches(codec, p));
                // A codec is accessible when the engine has a matching payload type; for example,
                // a listed G729 that the engine lacks becomes inaccessible and the method returns
                // false.
                if (codec.IsAccessible != (pt != null))
                {
                    codec.IsAccessible = pt != null;
                    changed = true;
                }
                // The engine's enabled flag follows the line's Status for each codec the engine
                // has.
                if (pt != null && pt.Enabled != codec.Status)
                {
                    pt.Enabled = codec.Status;
                    changed = true;
                }
            }
            return !changed;
        }

        /// <summary>Orders the engine's payload types as the line lists its codecs (the line's priority).</summary>
        public void UpdateNativeCodecs(Account account, CodecType type)
        {
            List<CodecInfo> codecs = Codecs(account, type);
            List<SipEngine.PayloadType> payloads = PayloadTypes(type);
            List<SipEngine.PayloadType> ordered = payloads
                .OrderBy(p =>
                {
                    int i = codecs.FindIndex(c => Matches(c, p));
                    // Payload types the line does not list sort last. OrderBy keeps ties in order,
                    // so they keep their engine order: list [PCMA, opus] and engine [opus, PCMU,
                    // PCMA] give [PCMA, opus, PCMU].
                    return i < 0 ? int.MaxValue : i;
                }).ToList();
            // The list object the engine property returned is rewritten in place.
            payloads.Clear();
            payloads.AddRange(ordered);
        }

        /// <summary>Adds to the line's list every codec of the engine it does not list yet.</summary>
        public void FillCodecsList(Account account, CodecType type)
        {
            List<CodecInfo> codecs = Codecs(account, type);
            foreach (SipEngine.PayloadType pt in PayloadTypes(type))
            {
                if (!codecs.Any(c => Matches(c, pt)))
                    codecs.Add(new CodecInfo { CodecName = pt.MimeType, Rate = pt.ClockRate, Channels = pt.Channels, Status = pt.Enabled, IsAccessible = true });
            }
        }

        /// <summary>STUN server (the port appended when the address has none) and outbound proxy of the line.</summary>
        public void UpdateNetworkingParameters(Account account)
        {
            string stun = "";
            if (account.EnableSTUN && !string.IsNullOrEmpty(account.STUNAddress))
                stun = account.STUNPort > 0 && !account.STUNAddress.Contains(":") ? account.STUNAddress + ":" + account.STUNPort : account.STUNAddress;
            // The engine-wide STUN server is set even when the account has no line; an empty
            // string clears it.
            _core.StunServer = stun;
            Line line = FindLine(account.AccountID);
            if (line == null)
                return;
            line.Native.StunServer = stun;
            // Unlike Register, the route also depends on UseOutboundProxy.
            line.Native.Route = account.UseOutboundProxy && !string.IsNullOrEmpty(account.OutboundProxyAddress)
                ? account.OutboundProxyAddress + ":" + account.OutboundProxyPort : null;
        }

        public void configureFmtpCodec()
        {
            // The MIME type must match exactly, case included; only opus and H264 payload types
            // get these fmtp strings.
            foreach (SipEngine.PayloadType pt in _core.AudioPayloadTypes.Where(p => p.MimeType == "opus"))
                pt.Fmtp = "useinbandfec=1";
            foreach (SipEngine.PayloadType pt in _core.VideoPayloadTypes.Where(p => p.MimeType == "H264"))
                pt.Fmtp = "packetization-mode=1";
        }

        public void SendDtmfAsTelephoneEvent(bool enable)
        {
            _core.DtmfRfc2833 = enable;
        }

        public void SendDtmfAsSipInfo(bool enable)
        {
            _core.DtmfSipInfo = enable;
        }

        public void SetLineAppearance(bool enable)
        {
            _core.LineAppearance = enable;
        }

        public void UpdateMediaEncryption(bool mandatorySecure, MediaEncryption encryption)
        {
            // Converted by numeric value, so MediaEncryption must keep the engine's numbering.
            _core.MediaEncryption = (SipEngine.Encryption)(int)encryption;
            _core.MediaEncryptionMandatory = mandatorySecure;
        }

        /// <summary>Applies the line's mute, video, video size and self-view choices; the camera of its calls follows VideoMute.</summary>
        public void UpdateMediaSettings(Account account)
        {
            if (account == null)
                return;
            _core.MicEnabled = !account.MuteMicrophone;
            _core.SpeakerEnabled = !account.MuteSpeaker;
            _core.VideoAutoInitiate = account.VideoAutomaticallyStart;
            _core.VideoAutoAccept = account.VideoAutomaticallyAccept;
            _core.SelfViewEnabled = account.ShowSelfView;
            _core.PreferredFramerate = account.PreferredFPS;
            // An empty PreferredVideoId leaves the engine's video size unchanged.
            if (!string.IsNullOrEmpty(account.PreferredVideoId))
                _core.PreferredVideoSize = account.PreferredVideoId;
            List<ModelCall> calls;
            lock (_lock)
                calls = _calls.Values.Where(c => account.Equals(c.Account)).ToList();
            foreach (ModelCall call in calls)
            {
                // Only calls that currently carry video get the camera switched; VideoMute turns
                // it off.
                if (call.NativeCall.Native.CurrentParams.VideoEnabled)
                    _core.SetCameraEnabled(call.NativeCall.Native, !account.VideoMute);
            }
        }

        public void SetRTCPFeedback(AVPFMode mode, LinphoneConfiguration cfg)
        {
            // Only the explicit mode enables AVPF; any other mode disables it, for the engine and
            // for the line when one is given.
            SipEngine.AvpfMode avpf = mode == AVPFMode.AVPF_MODE_EXPLICIT ? SipEngine.AvpfMode.Enabled : SipEngine.AvpfMode.Disabled;
            _core.Avpf = avpf;
            Line line = cfg == null ? null : FindLine(cfg.AccountId);
            if (line != null)
                line.Native.Avpf = avpf;
        }

        public void SetMicrophoneGain(float gain)
        {
            _core.MicGain = gain;
        }

        public void SetSpeakerVolume(float volume)
        {
            _core.PlaybackGain = volume;
        }

        #endregion

        #region Devices and video windows

        private const string DefaultDevice = "DefaultDevice";

        /// <summary>"DefaultDevice" stands for the first device of the kind. A device the engine cannot use is reported as DeviceChanged.</summary>
        private void SetSoundDevice(string kind, DeviceType type, string deviceId, Func<string> active)
        {
            // "capture" takes the first device that can capture; every other kind, ringer and
            // media included, takes the first that can play. The id is null when none fits.
            string id = deviceId == DefaultDevice
                ? _core.SoundDevices.FirstOrDefault(d => kind == "capture" ? d.CanCapture : d.CanPlay)?.Id
                : deviceId;
            // When the engine refuses, the event reports both the configured id and the device the
            // engine is actually using.
            if (!_core.SetSoundDevice(kind, id))
                DeviceChanged?.Invoke(this, new DeviceChangedEventArgs { DevType = type, ConfigDeviceId = deviceId, ActiveDeviceId = active() });
        }

        public void SetCamera(string deviceId)
        {
            // "DefaultDevice" picks the first camera; the id is null when there is none.
            string id = deviceId == DefaultDevice ? _core.VideoDevices.FirstOrDefault() : deviceId;
            if (!_core.SetVideoDevice(id))
                DeviceChanged?.Invoke(this, new DeviceChangedEventArgs { DevType = DeviceType.CAMERA, ConfigDeviceId = deviceId, ActiveDeviceId = _core.VideoDevice });
        }

        public void SetCaptureDevice(string deviceId)
        {
            SetSoundDevice("capture", DeviceType.MICROPHONE, deviceId, () => _core.CaptureDevice);
        }

        public void SetSpeakerDevice(string deviceId)
        {
            SetSoundDevice("playback", DeviceType.SPEAKER, deviceId, () => _core.PlaybackDevice);
        }

        public void SetRingerDevice(string deviceId)
        {
            SetSoundDevice("ringer", DeviceType.RINGER, deviceId, () => _core.RingerDevice);
        }

        public void SetMediaDevice(string deviceId)
        {
            SetSoundDevice("media", DeviceType.MEDIA, deviceId, () => _core.MediaDevice);
        }

        private Device SoundDevice(string id, DeviceType type)
        {
            SipEngine.SoundDevice dev = _core.SoundDevices.FirstOrDefault(d => d.Id == id);
            // Null when the id is not among the engine's sound devices.
            return dev == null ? null : new Device(dev.Id, type) { DisplayName = dev.Name };
        }

        public List<Device> GetAvailableCameras()
        {
            return _core.VideoDevices.Select(id => new Device(id, DeviceType.CAMERA)).ToList();
        }

        public List<Device> GetAvailableMicrophones()
        {
            return _core.SoundDevices.Where(d => d.CanCapture).Select(d => new Device(d.Id, DeviceType.MICROPHONE) { DisplayName = d.Name }).ToList();
        }

        public List<Device> GetAvailableSpeakers()
        {
            return _core.SoundDevices.Where(d => d.CanPlay).Select(d => new Device(d.Id, DeviceType.SPEAKER) { DisplayName = d.Name }).ToList();
        }

        public Device GetSelectedCamera()
        {
            // Null when the selected camera is no longer in the engine's list.
            return _core.VideoDevices.Contains(_core.VideoDevice) ? new Device(_core.VideoDevice, DeviceType.CAMERA) : null;
        }

        public Device GetSelectedMicrophone()
        {
            return SoundDevice(_core.CaptureDevice, DeviceType.MICROPHONE);
        }

        public Device GetSelectedSpeaker()
        {
            return SoundDevice(_core.PlaybackDevice, DeviceType.SPEAKER);
        }

        public Device GetSelectedRingerDevice()
        {
            return SoundDevice(_core.RingerDevice, DeviceType.RINGER);
        }

        public Device GetSelectedMediaDevice()
        {
            return SoundDevice(_core.MediaDevice, DeviceType.MEDIA);
        }

        public void SetVideoCallWindowHandle(IntPtr hwnd, bool release)
        {
            // Releasing sets IntPtr.Zero in place of the handle.
            _core.VideoWindowId = release ? IntPtr.Zero : hwnd;
        }

        public void SetVideoPreviewWindowHandle(IntPtr hwnd, bool release)
        {
            _core.PreviewWindowId = release ? IntPtr.Zero : hwnd;
        }

        public void EnableSelfView(bool enable)
        {
            _core.SelfViewEnabled = enable;
        }

        /// <summary>Moves the self view to the next camera.</summary>
        public void SwitchSelfVideo()
        {
            List<string> cameras = _core.VideoDevices;
            if (cameras.Count > 1)
                _core.SetVideoDevice(cameras[(cameras.IndexOf(_core.VideoDevice) + 1) % cameras.Count]);
        }

        #endregion

        #region Calls

        private EngineCall WrapCall(SipEngine.Call native)
        {
            lock (_lock)
            {
                ModelCall call;
                // Only finds calls already in the map; it never creates one.
                return _calls.TryGetValue(native, out call) ? call.NativeCall : null;
            }
        }

        private Conference WrapConference(SipEngine.Conference native)
        {
            // A call outside any conference gives null.
            if (native == null)
                return null;
            lock (_lock)
            {
                Conference conf;
                if (!_conferences.TryGetValue(native, out conf))
                {
                    conf = new Conference(native);
                    _conferences[native] = conf;
                }
                return conf;
            }
        }

        /// <summary>Starts an outgoing call on the line of the account; the program call is kept before the engine reports it.</summary>
        private void Invite(Line line, string destination, SipEngine.CallParams p)
        {
            lock (_lock)
            {
                // The invite and the map entry happen under one lock, so a state callback on
                // another thread waits until the program call is stored and does not make a second
                // one.
                SipEngine.Call native = _core.Invite(line.Native, destination, p);
                if (native == null)
                {
                    // When the engine returns no call, nothing is stored.
                    ErrorEvent?.Invoke(this, "Invalid number: " + destination, LinphoneErrorCode.CALL_ERROR_INVALID_NUMBER);
                    return;
                }
                _calls[native] = new ModelCall(new EngineCall(native), FindAccount(line), new Address(native.Remote), p.VideoEnabled);
            }
        }

        private bool CallInSetup()
        {
            // True while any outgoing call is in init, progress, ringing or early media.
            return _core.Calls.Any(c => c.Direction == SipEngine.CallDirection.Outgoing &&
                                        (c.State == SipEngine.CallStatus.OutgoingInit || c.State == SipEngine.CallStatus.OutgoingProgress ||
                                         c.State == SipEngine.CallStatus.OutgoingRinging || c.State == SipEngine.CallStatus.OutgoingEarlyMedia));
        }

        public void MakeCall(Account account, string destination, bool videoOn, bool lowBandwidth, bool earlyMedia, bool videoAutoStart)
        {
            // Only one outgoing call can be set up at a time; incoming calls do not block it.
            if (CallInSetup())
            {
                ErrorEvent?.Invoke(this, "Another call is being set up.", LinphoneErrorCode.CALL_ERROR_CALL_IN_PROGRESS);
                return;
            }
            // The account's own line, else the default line.
            Line line = (account == null ? null : FindLine(account.AccountID)) ?? DefaultLine();
            if (line == null)
            {
                ErrorEvent?.Invoke(this, "No line to call from.", LinphoneErrorCode.CONFIGURATION_ERROR_MISSING_FIELD);
                return;
            }
            LOG.Info($"Calling {destination} from {line.Config.Username}@{line.Config.ProxyHost}");
            Invite(line, destination, new SipEngine.CallParams
            {
                VideoEnabled = videoOn && CanMakeVideoCall(),
                LowBandwidth = lowBandwidth,
                EarlyMediaSending = earlyMedia,
                CameraEnabled = videoAutoStart
            });
        }

        /// <summary>Picks up the call of another phone: an INVITE with Replaces from the default line.</summary>
        public void InterceptCall(string destination, string replaces)
        {
            Line line = DefaultLine();
            if (line == null)
            {
                ErrorEvent?.Invoke(this, "No line to call from.", LinphoneErrorCode.CONFIGURATION_ERROR_MISSING_FIELD);
                return;
            }
            LOG.Info($"Intercepting {destination}, Replaces: {replaces}");
            // The Replaces value is passed to the engine unchanged.
            Invite(line, destination, new SipEngine.CallParams { Replaces = replaces });
        }

        /// <summary>Blind transfer of the running call (else the held one) to destination.</summary>
        public void TransferCall(string destination)
        {
            List<SipEngine.Call> calls = _core.Calls;
            // The first call with running streams, else the first paused one.
            SipEngine.Call call = calls.FirstOrDefault(c => c.State == SipEngine.CallStatus.StreamsRunning)
                                  ?? calls.FirstOrDefault(c => c.State == SipEngine.CallStatus.Paused);
            if (call == null)
            {
                ErrorEvent?.Invoke(this, "No call to transfer.", LinphoneErrorCode.WrongState);
                return;
            }
            _core.Transfer(call, destination);
        }

        public void AcceptCall(Account account, EngineCall call, bool lowBandwidth, bool earlyMedia, bool withVideo)
        {
            _core.Accept(call.Native, new SipEngine.CallParams { VideoEnabled = withVideo, LowBandwidth = lowBandwidth, EarlyMediaSending = earlyMedia });
        }

        public void DeclineCall(EngineCall call)
        {
            // Declined with SIP code 603.
            _core.Decline(call.Native, 603);
        }

        public void TerminateCall(EngineCall call, string message)
        {
            _core.Terminate(call.Native, message);
        }

        public void PauseCall(EngineCall call)
        {
            _core.Pause(call.Native);
        }

        public void ResumeCall(EngineCall call)
        {
            _core.Resume(call.Native);
        }

        public void MuteCall(EngineCall call, bool muted)
        {
            call.Native.MicrophoneMuted = muted;
        }

        public void MuteSpeaker(EngineCall call, bool muted)
        {
            call.Native.SpeakerMuted = muted;
        }

        public void StartRecording(EngineCall call, string filePath)
        {
            _core.StartRecording(call.Native, filePath);
        }

        public void StopRecording(EngineCall call)
        {
            if (!_core.StopRecording(call.Native))
                ErrorEvent?.Invoke(call, "Recording not saved: " + call.Native.RecordFile, LinphoneErrorCode.RecordingNotSaved);
        }

        public void AttendedTransferCall(EngineCall call, EngineCall target)
        {
            _core.TransferToAnother(call.Native, target.Native);
        }

        /// <summary>Accepts the far end's update; video is taken only when the line accepts video automatically.</summary>
        public void HandleRemoteCallUpdate(EngineCall call)
        {
            // Video is taken only when the far end offers it and the engine accepts video
            // automatically.
            _core.AcceptUpdate(call.Native, call.Native.RemoteVideoOffered && _core.VideoAutoAccept);
        }

        public void StartConference()
        {
            _core.AddAllToConference();
        }

        public void TerminateConference()
        {
            _core.TerminateConference();
        }

        public void PlayDtmf(char digit, int durationMs)
        {
            _core.PlayDtmf(digit, durationMs);
        }

        public void SendDtmf(ModelCall call, char digit)
        {
            _core.SendDtmf(call.NativeCall.Native, digit);
        }

        /// <summary>
        /// Maps engine states to program states, renaming some: PausedByRemote becomes
        /// OutgoingPaused. A status that is not listed becomes Idle.
        /// </summary>
        private static CallState ToCallState(SipEngine.Call native, SipEngine.CallStatus status, int code)
        {
            switch (status)
            {
                case SipEngine.CallStatus.IncomingReceived: return CallState.IncomingReceived;
                case SipEngine.CallStatus.OutgoingInit: return CallState.OutgoingInit;
                case SipEngine.CallStatus.OutgoingProgress: return CallState.OutgoingProgress;
                case SipEngine.CallStatus.OutgoingRinging: return CallState.OutgoingRinging;
                case SipEngine.CallStatus.OutgoingEarlyMedia: return CallState.OutgoingEarlyMedia;
                case SipEngine.CallStatus.Connected: return CallState.Connected;
                case SipEngine.CallStatus.StreamsRunning: return CallState.StreamsRunning;
                case SipEngine.CallStatus.Pausing: return CallState.Pausing;
                case SipEngine.CallStatus.Paused: return CallState.Paused;
                case SipEngine.CallStatus.Resuming: return CallState.Resuming;
                case SipEngine.CallStatus.PausedByRemote: return CallState.OutgoingPaused;
                case SipEngine.CallStatus.UpdatedByRemote: return CallState.OutgoingUpdatedByRemote;
                case SipEngine.CallStatus.Updating: return CallState.Updating;
                case SipEngine.CallStatus.Referred: return CallState.Referred;
                case SipEngine.CallStatus.Error:
                    // An outgoing call that the far end refused (busy or decline) ends as Declined.
                    return native.Direction == SipEngine.CallDirection.Outgoing && (code == 603 || code == 486)
                        ? CallState.Declined : CallState.Error;
                case SipEngine.CallStatus.End: return CallState.End;
                default: return CallState.Idle;
            }
        }

        /// <summary>
        /// One program call per engine call: made by MakeCall for an outgoing call, here for an
        /// incoming one, dropped when the engine releases the call.
        /// </summary>
        private void OnEngineCallStateChanged(SipEngine.Call native, SipEngine.CallStatus status, string message, int code)
        {
            ModelCall call;
            lock (_lock)
            {
                // Released only removes the mapping and raises no event, so the last state
                // handlers see is End or Error.
                if (status == SipEngine.CallStatus.Released)
                {
                    _calls.Remove(native);
                    return;
                }
                if (!_calls.TryGetValue(native, out call))
                {
                    // An incoming call gets the account of its proxy's line, or null when that
                    // proxy has no line; the history ignores calls without an account.
                    Line line = FindLine(native.Proxy);
                    call = new ModelCall(new EngineCall(native), FindAccount(line), new Address(native.Remote), native.CurrentParams.VideoEnabled);
                    _calls[native] = call;
                }
            }
            // Kept so the hold check below can see the state this change came from.
            CallState previous = call.CallState;
            call.CallState = ToCallState(native, status, code);
            call.LinphoneMessage = message;
            call.SipErrorCode = code;
            // The conference is looked up again on each change, so it becomes null once the call
            // leaves the conference.
            call.NativeCall.Conference = WrapConference(native.Conference);
            // Video is re-read only when the streams are running, when the negotiated parameters
            // are known.
            if (status == SipEngine.CallStatus.StreamsRunning)
                call.IsVideoCall = native.CurrentParams.VideoEnabled;
            LOG.Debug($"Call {native.CallId} {previous} -> {call.CallState} ({code} {message})");
            CallStateChangedEvent?.Invoke(call);
            // Paused means held. StreamsRunning counts as released from hold only when it directly
            // follows Resuming.
            if (status == SipEngine.CallStatus.Paused)
                OnHoldStateChangedEvent?.Invoke(this, new OnHoldStateChangedEventArgs { HoldCall = call.NativeCall, IsCallHeld = true });
            else if (status == SipEngine.CallStatus.StreamsRunning && previous == CallState.Resuming)
                OnHoldStateChangedEvent?.Invoke(this, new OnHoldStateChangedEventArgs { HoldCall = call.NativeCall, IsCallHeld = false });
        }

        private void OnEngineCallStatsUpdated(SipEngine.Call native, SipEngine.CallStats stats)
        {
            // Stats for a call that is not in the map are ignored.
            EngineCall call = WrapCall(native);
            if (call == null)
                return;
            CallStatisticsChangedEvent?.Invoke(call, new CallStatsEventArgs
            {
                CallQuality = stats.Quality,
                AudioCodec = stats.AudioCodec,
                VideoCodec = stats.VideoCodec,
                DownloadBandwidth = stats.DownloadBandwidth,
                UploadBandwidth = stats.UploadBandwidth,
                ReceivePacketLoss = stats.ReceiveLossRate,
                SendPacketLoss = stats.SendLossRate,
                ReceiveJitter = stats.JitterBuffer,
                MediaEncryption = call.CurrentParams.MediaEncryption
            });
        }

        private void OnEngineCameraMuted(SipEngine.Call native, bool muted)
        {
            EngineCall call = WrapCall(native);
            if (call != null)
                OnCameraMuteEvent?.Invoke(new CameraMuteEventArgs { LcCall = call, IsMuted = muted });
        }

        private void OnEngineConferenceStateChanged(SipEngine.Conference native, bool created)
        {
            // An end for a conference not seen before still gets a wrapper, so OnConferenceEnded
            // always has one.
            Conference conf = WrapConference(native);
            if (created)
            {
                OnConferenceStarted?.Invoke(this, conf);
                return;
            }
            lock (_lock)
                _conferences.Remove(native);
            OnConferenceEnded?.Invoke(this, conf);
        }

        #endregion

        #region Chat

        private static string ToContentType(ChatMessage message)
        {
            // A message without a file is sent as text/plain.
            if (message.FilePath == null)
                return "text/plain";
            switch (message.ContentType)
            {
                case MessageContentType.Image:
                    // The file extension gives the subtype: "photo.JPG" becomes "image/jpg".
                    return "image/" + Path.GetExtension(message.FilePath).TrimStart('.').ToLowerInvariant();
                case MessageContentType.File:
                    return "application/octet-stream";
                default:
                    return "text/plain";
            }
        }

        private static MessageContentType ToMessageContentType(string contentType)
        {
            if (contentType == null || contentType.StartsWith("text/"))
                return MessageContentType.Text;
            return contentType.StartsWith("image/") ? MessageContentType.Image : MessageContentType.File;
        }

        /// <summary>
        /// Sends the text, or the file of an attachment, from the line of the account.
        /// The message's State follows the engine: InProgress, then Delivered or Faiure.
        /// </summary>
        public void SendChatMessage(Account account, string remoteUri, ChatMessage message)
        {
            Line line = FindLine(account.AccountID);
            lock (_lock)
            {
                // The file path is sent as the content when there is one. The send and the map
                // entry share one lock, for the same reason as in Invite.
                SipEngine.ChatMessage native = line == null ? null : _core.SendMessage(line.Native, remoteUri, ToContentType(message), message.FilePath ?? message.Text);
                if (native != null)
                {
                    _messages[native] = message;
                    return;
                }
            }
            // With no line, or when the engine returns no message, the failure is reported at
            // once.
            message.State = ChatMessageState.Faiure;
            ChatMessageStateChangedEvent?.Invoke(this, message);
        }

        public void SendComposing(Account account, string remoteUri)
        {
            Line line = FindLine(account.AccountID);
            if (line != null)
                _core.SendComposing(line.Native, remoteUri);
        }

        private void OnEngineMessageStateChanged(SipEngine.ChatMessage native, SipEngine.MessageStatus status)
        {
            ChatMessage message;
            lock (_lock)
            {
                // State changes of messages not sent through SendChatMessage are ignored.
                if (!_messages.TryGetValue(native, out message))
                    return;
                // Delivered and NotDelivered are final, so the message stops being tracked.
                if (status == SipEngine.MessageStatus.Delivered || status == SipEngine.MessageStatus.NotDelivered)
                    _messages.Remove(native);
            }
            switch (status)
            {
                case SipEngine.MessageStatus.InProgress: message.State = ChatMessageState.InProgress; break;
                case SipEngine.MessageStatus.Delivered: message.State = ChatMessageState.Delivered; break;
                case SipEngine.MessageStatus.NotDelivered: message.State = ChatMessageState.Faiure; break;
                default: message.State = ChatMessageState.Idle; break;
            }
            ChatMessageStateChangedEvent?.Invoke(this, message);
        }

        private void OnEngineMessageReceived(SipEngine.ChatMessage native)
        {
            // The account is null when the message arrived on a proxy without a line.
            Account account = FindAccount(FindLine(native.Proxy));
            ChatMessageReceivedEvent?.Invoke(account, native.From?.User, native.From?.Domain, native.Text, ToMessageContentType(native.ContentType));
        }

        private void OnEngineIsComposingReceived(SipEngine.ProxyConfig proxy, SipEngine.SipAddress from, bool composing)
        {
            RemoteComposingEvent?.Invoke(FindAccount(FindLine(proxy)), from?.User, from?.Domain, composing);
        }

        #endregion
    }
}
