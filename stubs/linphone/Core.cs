// Stands in for liblinphone's core, the native SIP/media engine (a host library that is not
// here). No network and no sound: it runs its own worker thread and raises every callback there.
// Registration succeeds when the identity has a user and a domain and fails with a reason when
// not; calls, subscriptions, publications and chat messages pass through their states. What the
// far end does comes through the Remote* methods, which only a test or a try calls.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace SipEngine
{
    /// <summary>
    /// Fakes a SIP engine in memory. Most public methods post a closure to a queue that one
    /// background thread drains, and each closure fires a whole chain of state events back to back,
    /// such as OutgoingInit, OutgoingProgress and OutgoingRinging for one Invite. The lists of
    /// lines, calls and sent messages are locked and handed out as copies. Settings live in a flat
    /// dictionary that reaches the file only through SaveConfig or Stop.
    /// </summary>
    public class Core
    {
        private readonly BlockingCollection<Action> _queue = new BlockingCollection<Action>();
        private readonly Dictionary<string, string> _config = new Dictionary<string, string>();
        private readonly object _lock = new object();
        private readonly List<ProxyConfig> _proxies = new List<ProxyConfig>();
        private readonly List<Call> _calls = new List<Call>();
        private readonly List<SipEvent> _events = new List<SipEvent>();
        private readonly List<ChatMessage> _sentMessages = new List<ChatMessage>();
        private readonly List<TonePlayer> _players = new List<TonePlayer>();
        private Thread _worker;

        public event Action<CoreState> GlobalStateChanged;
        public event Action<bool> NetworkReachabilityChanged;
        public event Action<ProxyConfig, RegistrationStatus, int> RegistrationStateChanged;
        /// <summary>Call, new state, reason text, SIP status code (0 when none).</summary>
        public event Action<Call, CallStatus, string, int> CallStateChanged;
        public event Action<Call, CallStats> CallStatsUpdated;
        public event Action<Call, bool> CameraMuted;
        public event Action<Conference, bool> ConferenceStateChanged;
        public event Action<SipEvent, SubscriptionStatus> SubscriptionStateChanged;
        public event Action<SipEvent, PublishStatus> PublishStateChanged;
        /// <summary>Event, content type, body.</summary>
        public event Action<SipEvent, string, string> NotifyReceived;
        public event Action<ChatMessage> MessageReceived;
        public event Action<ChatMessage, MessageStatus> MessageStateChanged;
        /// <summary>Line, far end, composing or not.</summary>
        public event Action<ProxyConfig, SipAddress, bool> IsComposingReceived;

        /// <summary>
        /// Reads the file as flat section.key=value lines, unlike the INI sections of liblinphone's
        /// own config file. A [sip] header line has no '=' and is skipped, and the entries under it
        /// are stored without their section prefix, so the getters would not find them and would
        /// return their defaults.
        /// </summary>
        public Core(string configPath)
        {
            ConfigPath = configPath;
            if (File.Exists(configPath))
            {
                foreach (var line in File.ReadAllLines(configPath))
                {
                    int eq = line.IndexOf('=');
                    if (eq > 0)
                        _config[line.Substring(0, eq)] = line.Substring(eq + 1);
                }
            }
            // The codec list is fixed, unlike liblinphone, which builds its list from the codecs
            // it was built with. Each enabled flag comes from a payloads.MIME/rate key, for
            // example payloads.opus/48000, and defaults to on.
            AudioPayloadTypes = new List<PayloadType>
            {
                new PayloadType { MimeType = "opus", ClockRate = 48000, Channels = 2, Bitrate = 64 },
                new PayloadType { MimeType = "G722", ClockRate = 8000, Channels = 1, Bitrate = 64 },
                new PayloadType { MimeType = "PCMU", ClockRate = 8000, Channels = 1, Bitrate = 64 },
                new PayloadType { MimeType = "PCMA", ClockRate = 8000, Channels = 1, Bitrate = 64 },
            };
            VideoPayloadTypes = new List<PayloadType>
            {
                new PayloadType { MimeType = "VP8", ClockRate = 90000, Channels = 0, Bitrate = 512 },
                new PayloadType { MimeType = "H264", ClockRate = 90000, Channels = 0, Bitrate = 512 },
            };
            foreach (var pt in AudioPayloadTypes.Concat(VideoPayloadTypes))
                pt.Enabled = GetConfig("payloads", pt.MimeType + "/" + pt.ClockRate, "1") == "1";
        }

        private string ConfigPath { get; }
        public bool NetworkReachable { get; private set; }
        public bool VcardSupported => false;

        // ---- settings, kept in the config file ----
        private string GetConfig(string section, string key, string def)
        {
            lock (_config)
            {
                string v;
                return _config.TryGetValue(section + "." + key, out v) ? v : def;
            }
        }

        private void SetConfig(string section, string key, string value)
        {
            lock (_config) _config[section + "." + key] = value ?? "";
        }

        public void SaveConfig()
        {
            if (string.IsNullOrEmpty(ConfigPath))
                return;
            foreach (var pt in AudioPayloadTypes.Concat(VideoPayloadTypes))
                SetConfig("payloads", pt.MimeType + "/" + pt.ClockRate, pt.Enabled ? "1" : "0");
            lock (_config)
                File.WriteAllLines(ConfigPath, _config.Select(kv => kv.Key + "=" + kv.Value));
        }

        private bool GetBool(string s, string k, bool def) { return GetConfig(s, k, def ? "1" : "0") == "1"; }
        private void SetBool(string s, string k, bool v) { SetConfig(s, k, v ? "1" : "0"); }
        private float GetFloat(string s, string k, float def)
        {
            float f;
            return float.TryParse(GetConfig(s, k, def.ToString(System.Globalization.CultureInfo.InvariantCulture)),
                System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out f) ? f : def;
        }
        private void SetFloat(string s, string k, float v) { SetConfig(s, k, v.ToString(System.Globalization.CultureInfo.InvariantCulture)); }

        public bool DtmfRfc2833 { get => GetBool("sip", "use_rfc2833", true); set => SetBool("sip", "use_rfc2833", value); }
        public bool DtmfSipInfo { get => GetBool("sip", "use_info", false); set => SetBool("sip", "use_info", value); }
        public Encryption MediaEncryption
        {
            get { Encryption e; return Enum.TryParse(GetConfig("sip", "media_encryption", "None"), out e) ? e : Encryption.None; }
            set { SetConfig("sip", "media_encryption", value.ToString()); }
        }
        public bool MediaEncryptionMandatory { get => GetBool("sip", "media_encryption_mandatory", false); set => SetBool("sip", "media_encryption_mandatory", value); }
        public bool LineAppearance { get => GetBool("sip", "line_appearance", false); set => SetBool("sip", "line_appearance", value); }
        public AvpfMode Avpf
        {
            get { AvpfMode m; return Enum.TryParse(GetConfig("rtp", "avpf", "Disabled"), out m) ? m : AvpfMode.Disabled; }
            set { SetConfig("rtp", "avpf", value.ToString()); }
        }
        public string StunServer { get => GetConfig("net", "stun_server", ""); set => SetConfig("net", "stun_server", value); }
        public float MicGain { get => GetFloat("sound", "mic_gain", 1f); set => SetFloat("sound", "mic_gain", value); }
        public float PlaybackGain { get => GetFloat("sound", "playback_gain", 1f); set => SetFloat("sound", "playback_gain", value); }
        public bool MicEnabled { get => GetBool("sound", "mic_enabled", true); set => SetBool("sound", "mic_enabled", value); }
        public bool SpeakerEnabled { get => GetBool("sound", "speaker_enabled", true); set => SetBool("sound", "speaker_enabled", value); }
        public bool VideoAutoInitiate { get => GetBool("video", "automatically_initiate", false); set => SetBool("video", "automatically_initiate", value); }
        public bool VideoAutoAccept { get => GetBool("video", "automatically_accept", false); set => SetBool("video", "automatically_accept", value); }
        public bool SelfViewEnabled { get => GetBool("video", "self_view", true); set => SetBool("video", "self_view", value); }
        public float PreferredFramerate { get => GetFloat("video", "framerate", 0f); set => SetFloat("video", "framerate", value); }
        public string PreferredVideoSize { get => GetConfig("video", "size", "vga"); set => SetConfig("video", "size", value); }
        public string LogLevel { get => GetConfig("logging", "level", "Message"); set => SetConfig("logging", "level", value); }
        public IntPtr VideoWindowId { get; set; }
        public IntPtr PreviewWindowId { get; set; }

        // ---- devices ----
        public List<SoundDevice> SoundDevices { get; } = new List<SoundDevice>
        {
            new SoundDevice { Id = "StandIn: Microphone", Name = "Stand-in microphone", CanCapture = true },
            new SoundDevice { Id = "StandIn: Speakers", Name = "Stand-in speakers", CanPlay = true },
            new SoundDevice { Id = "StandIn: Headset", Name = "Stand-in headset", CanCapture = true, CanPlay = true },
        };
        /// <summary>
        /// The device names are fixed, unlike liblinphone, which lists the cameras and sound cards
        /// it finds on the machine.
        /// </summary>
        public List<string> VideoDevices { get; } = new List<string> { "StandIn: Camera 1", "StandIn: Camera 2" };

        public string CaptureDevice { get => GetConfig("sound", "capture_dev_id", "StandIn: Microphone"); }
        public string PlaybackDevice { get => GetConfig("sound", "playback_dev_id", "StandIn: Speakers"); }
        public string RingerDevice { get => GetConfig("sound", "ringer_dev_id", "StandIn: Speakers"); }
        public string MediaDevice { get => GetConfig("sound", "media_dev_id", "StandIn: Speakers"); }
        public string VideoDevice { get => GetConfig("video", "device", "StandIn: Camera 1"); }

        /// <summary>Kind is capture, playback, ringer or media. False (and nothing changes) for a device the kind cannot use.</summary>
        public bool SetSoundDevice(string kind, string id)
        {
            var dev = SoundDevices.FirstOrDefault(d => d.Id == id);
            if (dev == null || (kind == "capture" ? !dev.CanCapture : !dev.CanPlay))
                return false;
            SetConfig("sound", kind + "_dev_id", id);
            return true;
        }

        public bool SetVideoDevice(string id)
        {
            if (!VideoDevices.Contains(id))
                return false;
            SetConfig("video", "device", id);
            return true;
        }

        public List<PayloadType> AudioPayloadTypes { get; }
        public List<PayloadType> VideoPayloadTypes { get; }

        // ---- life cycle ----
        public void Start()
        {
            _worker = new Thread(Run) { IsBackground = true, Name = "SipEngine" };
            _worker.Start();
            NetworkReachable = true;
            Post(() =>
            {
                SetState(CoreState.Startup);
                SetState(CoreState.On);
                NetworkReachabilityChanged?.Invoke(true);
            });
        }

        /// <summary>Ends the calls, clears the lines, saves the config and stops the worker.</summary>
        public void Stop()
        {
            Post(() =>
            {
                SetState(CoreState.Shutdown);
                foreach (var c in Calls)
                    EndCall(c, CallStatus.End, "Shutdown", 0);
                foreach (var p in Proxies.Where(p => p.State == RegistrationStatus.Ok))
                    SetRegistration(p, RegistrationStatus.Cleared, 0);
                SaveConfig();
                SetState(CoreState.Off);
                _queue.CompleteAdding();
            });
            if (_worker != null && Thread.CurrentThread != _worker)
                _worker.Join(5000);
        }

        private void Run()
        {
            foreach (var action in _queue.GetConsumingEnumerable())
            {
                try
                {
                    action();
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Trace.WriteLine("SipEngine: " + ex);
                }
            }
        }

        private void Post(Action action)
        {
            try
            {
                _queue.Add(action);
            }
            catch (InvalidOperationException)
            {
                // stopped
            }
        }

        private void SetState(CoreState state)
        {
            GlobalStateChanged?.Invoke(state);
        }

        // ---- lines ----
        public List<ProxyConfig> Proxies { get { lock (_lock) return _proxies.ToList(); } }
        public ProxyConfig DefaultProxy { get; set; }

        /// <summary>Adds the line when new and registers it. Throws for a transport or port the engine cannot use.</summary>
        public void Register(ProxyConfig cfg)
        {
            if (!new[] { "UDP", "TCP", "TLS", "DTLS" }.Contains(cfg.Transport) || cfg.ServerPort < 0 || cfg.ServerPort > 65535)
                throw new ArgumentException("Invalid transport or port");
            lock (_lock)
            {
                if (!_proxies.Contains(cfg))
                    _proxies.Add(cfg);
            }
            // No REGISTER is sent and ServerHost is never contacted. The outcome comes from field
            // checks alone: 401 for a missing user, and 404 for a missing domain or host.
            Post(() =>
            {
                SetRegistration(cfg, RegistrationStatus.Progress, 0);
                if (string.IsNullOrEmpty(cfg.Identity.User))
                    SetRegistration(cfg, RegistrationStatus.Failed, 401);
                else if (string.IsNullOrEmpty(cfg.Identity.Domain) || string.IsNullOrEmpty(cfg.ServerHost))
                    SetRegistration(cfg, RegistrationStatus.Failed, 404);
                else
                    SetRegistration(cfg, RegistrationStatus.Ok, 0);
            });
        }

        public void Unregister(ProxyConfig cfg)
        {
            Post(() =>
            {
                if (cfg.State != RegistrationStatus.Ok && cfg.State != RegistrationStatus.Progress)
                    return;
                SetRegistration(cfg, RegistrationStatus.Progress, 0);
                SetRegistration(cfg, RegistrationStatus.Cleared, 0);
            });
        }

        public void RemoveProxy(ProxyConfig cfg)
        {
            Unregister(cfg);
            lock (_lock) _proxies.Remove(cfg);
            if (DefaultProxy == cfg)
                DefaultProxy = null;
        }

        private void SetRegistration(ProxyConfig cfg, RegistrationStatus state, int code)
        {
            cfg.State = state;
            RegistrationStateChanged?.Invoke(cfg, state, code);
        }

        // ---- calls ----
        public List<Call> Calls { get { lock (_lock) return _calls.ToList(); } }

        /// <summary>Starts an outgoing call; null when the address does not parse.</summary>
        public Call Invite(ProxyConfig from, string to, CallParams p)
        {
            var remote = SipAddress.Parse(to);
            if (remote == null)
                return null;
            var call = new Call { Direction = CallDirection.Outgoing, Remote = remote, Proxy = from, CurrentParams = p, CameraEnabled = p.CameraEnabled };
            lock (_lock) _calls.Add(call);
            // The far end shows as ringing (180) at once, and the call stays there until
            // RemoteAnswer or RemoteDecline. In liblinphone these states are reached only as SIP
            // responses arrive.
            Post(() =>
            {
                PauseRunning();
                SetCall(call, CallStatus.OutgoingInit, "Starting outgoing call", 0);
                SetCall(call, CallStatus.OutgoingProgress, "In progress", 0);
                SetCall(call, CallStatus.OutgoingRinging, "Remote ringing", 180);
            });
            return call;
        }

        public void Accept(Call call, CallParams p)
        {
            Post(() =>
            {
                if (call.State != CallStatus.IncomingReceived)
                    return;
                call.CurrentParams.VideoEnabled = p.VideoEnabled;
                call.CurrentParams.LowBandwidth = p.LowBandwidth;
                call.CurrentParams.EarlyMediaSending = p.EarlyMediaSending;
                PauseRunning();
                Connect(call);
            });
        }

        /// <summary>Declines a ringing incoming call with a SIP status (603 Decline, 486 Busy...).</summary>
        public void Decline(Call call, int code)
        {
            Post(() =>
            {
                if (call.State == CallStatus.IncomingReceived)
                    EndCall(call, CallStatus.End, "Call declined", code);
            });
        }

        public void Terminate(Call call, string reason)
        {
            Post(() => EndCall(call, CallStatus.End, string.IsNullOrEmpty(reason) ? "Call terminated" : reason, 0));
        }

        public void Pause(Call call)
        {
            Post(() => PauseCall(call));
        }

        private void PauseCall(Call call)
        {
            if (call.State != CallStatus.StreamsRunning)
                return;
            SetCall(call, CallStatus.Pausing, "Pausing call", 0);
            SetCall(call, CallStatus.Paused, "Call paused", 0);
        }

        /// <summary>Holds the running call that is in no conference, as the engine does before it places or answers another.</summary>
        private void PauseRunning()
        {
            foreach (var c in Calls.Where(c => c.Conference == null))
                PauseCall(c);
        }

        public void Resume(Call call)
        {
            Post(() =>
            {
                if (call.State != CallStatus.Paused)
                    return;
                SetCall(call, CallStatus.Resuming, "Resuming call", 0);
                SetCall(call, CallStatus.StreamsRunning, "Streams running", 0);
            });
        }

        /// <summary>Blind transfer: the far end is referred to the target and the call ends.</summary>
        public void Transfer(Call call, string target)
        {
            Post(() =>
            {
                call.ReferTo = target;
                EndCall(call, CallStatus.End, "Call transferred", 0);
            });
        }

        /// <summary>Attended transfer: the far end of call is referred to the far end of dest; both calls end.</summary>
        public void TransferToAnother(Call call, Call dest)
        {
            Post(() =>
            {
                call.ReferTo = dest.Remote.AsUri() + "?Replaces=" + dest.CallId;
                EndCall(call, CallStatus.End, "Call transferred", 0);
                EndCall(dest, CallStatus.End, "Call transferred", 0);
            });
        }

        /// <summary>Accepts the far end's re-INVITE with the given video choice.</summary>
        public void AcceptUpdate(Call call, bool video)
        {
            Post(() =>
            {
                if (call.State != CallStatus.UpdatedByRemote)
                    return;
                call.CurrentParams.VideoEnabled = video;
                SetCall(call, CallStatus.StreamsRunning, "Streams running", 0);
            });
        }

        public void SendDtmf(Call call, char digit)
        {
            Post(() =>
            {
                // No RFC 2833 event or SIP INFO goes out. The digit is only added to the call, and
                // only while its streams run and at least one DTMF method is on.
                if ((DtmfRfc2833 || DtmfSipInfo) && call.State == CallStatus.StreamsRunning)
                    call.AddDtmf(digit);
            });
        }

        public void StartRecording(Call call, string file)
        {
            Post(() =>
            {
                call.RecordFile = file;
                call.RecordStart = DateTime.Now;
                call.IsRecording = true;
            });
        }

        /// <summary>Writes the recording (8 kHz 16-bit mono WAV); false when the file cannot be written.</summary>
        public bool StopRecording(Call call)
        {
            var done = new ManualResetEventSlim();
            bool ok = false;
            Post(() =>
            {
                ok = WriteRecording(call);
                done.Set();
            });
            if (Thread.CurrentThread == _worker)
                return false;
            done.Wait(5000);
            return ok;
        }

        /// <summary>
        /// Writes silence, not call audio, unlike liblinphone, which records the call's sound. The
        /// file is a 44-byte WAV header plus two zero bytes for each sample of elapsed time. For
        /// example, 3 seconds gives 24000 samples, a 48000-byte data chunk and 48036 in the RIFF
        /// size field.
        /// </summary>
        private static bool WriteRecording(Call call)
        {
            if (!call.IsRecording)
                return false;
            call.IsRecording = false;
            int samples = (int)Math.Max(0, (DateTime.Now - call.RecordStart).TotalSeconds * 8000);
            try
            {
                using (var w = new BinaryWriter(File.Create(call.RecordFile)))
                {
                    w.Write(Encoding.ASCII.GetBytes("RIFF"));
                    w.Write(36 + samples * 2);
                    w.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
                    w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(8000); w.Write(16000); w.Write((short)2); w.Write((short)16);
                    w.Write(Encoding.ASCII.GetBytes("data"));
                    w.Write(samples * 2);
                    w.Write(new byte[samples * 2]);
                }
                return true;
            }
            catch (IOException)
            {
                return false;
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
        }

        public void SetCameraEnabled(Call call, bool enabled)
        {
            Post(() =>
            {
                if (call.CameraEnabled == enabled)
                    return;
                call.CameraEnabled = enabled;
                CameraMuted?.Invoke(call, !enabled);
            });
        }

        // ---- conference ----
        public Conference Conference { get; private set; }

        /// <summary>Puts every live call into the conference, resuming the paused ones.</summary>
        public void AddAllToConference()
        {
            Post(() =>
            {
                var calls = Calls.Where(c => c.State == CallStatus.StreamsRunning || c.State == CallStatus.Paused).ToList();
                if (calls.Count == 0)
                    return;
                if (Conference == null)
                {
                    Conference = new Conference();
                    ConferenceStateChanged?.Invoke(Conference, true);
                }
                foreach (var c in calls)
                {
                    c.Conference = Conference;
                    Conference.Participants.Add(c);
                    if (c.State == CallStatus.Paused)
                        SetCall(c, CallStatus.Resuming, "Resuming call", 0);
                    else
                        SetCall(c, CallStatus.Updating, "Joining conference", 0);
                    SetCall(c, CallStatus.StreamsRunning, "Streams running", 0);
                }
            });
        }

        public void TerminateConference()
        {
            Post(() =>
            {
                var conf = Conference;
                if (conf == null)
                    return;
                foreach (var c in conf.Participants.ToList())
                    EndCall(c, CallStatus.End, "Conference terminated", 0);
            });
        }

        // ---- events: subscriptions, publications, NOTIFY ----
        public SipEvent Subscribe(ProxyConfig from, string resource, string eventName, int expires)
        {
            // The expires value is ignored. The subscription turns Active without any SUBSCRIBE
            // going out.
            var ev = new SipEvent { Name = eventName, Proxy = from, From = from.Identity, Resource = SipAddress.Parse(resource) };
            lock (_lock) _events.Add(ev);
            Post(() =>
            {
                SetSubscription(ev, SubscriptionStatus.OutgoingProgress);
                SetSubscription(ev, SubscriptionStatus.Active);
            });
            return ev;
        }

        public void Unsubscribe(SipEvent ev)
        {
            Post(() => EndSubscription(ev, SubscriptionStatus.Terminated));
        }

        public SipEvent Publish(ProxyConfig from, string eventName, int expires, string contentType, string body)
        {
            var ev = new SipEvent { Name = eventName, Proxy = from, From = from.Identity, Resource = from.Identity, IsPublish = true };
            lock (_lock) _events.Add(ev);
            UpdatePublish(ev, contentType, body);
            return ev;
        }

        public void UpdatePublish(SipEvent ev, string contentType, string body)
        {
            // The content type and body are ignored. Nothing is sent, and the publication goes
            // straight from Progress to Ok.
            Post(() =>
            {
                SetPublish(ev, PublishStatus.Progress);
                SetPublish(ev, PublishStatus.Ok);
            });
        }

        public void Unpublish(SipEvent ev)
        {
            Post(() =>
            {
                SetPublish(ev, PublishStatus.Cleared);
                lock (_lock) _events.Remove(ev);
            });
        }

        private void SetSubscription(SipEvent ev, SubscriptionStatus state)
        {
            SubscriptionStateChanged?.Invoke(ev, state);
        }

        private void EndSubscription(SipEvent ev, SubscriptionStatus state)
        {
            lock (_lock)
            {
                if (!_events.Remove(ev))
                    return;
            }
            SetSubscription(ev, state);
        }

        private void SetPublish(SipEvent ev, PublishStatus state)
        {
            PublishStateChanged?.Invoke(ev, state);
        }

        // ---- chat ----
        public bool RemoteAcceptsMessages { get; set; } = true;
        public List<ChatMessage> SentMessages { get { lock (_lock) return _sentMessages.ToList(); } }
        /// <summary>The far ends this engine has told that the user is composing.</summary>
        public List<string> ComposingSentTo { get; } = new List<string>();

        /// <summary>Sends a message; null when the address does not parse. Delivered, or NotDelivered when the far end refuses.</summary>
        public ChatMessage SendMessage(ProxyConfig from, string to, string contentType, string text)
        {
            var remote = SipAddress.Parse(to);
            if (remote == null)
                return null;
            var msg = new ChatMessage { Proxy = from, From = from.Identity, ContentType = contentType, Text = text };
            lock (_lock) _sentMessages.Add(msg);
            Post(() =>
            {
                SetMessage(msg, MessageStatus.InProgress);
                SetMessage(msg, RemoteAcceptsMessages ? MessageStatus.Delivered : MessageStatus.NotDelivered);
            });
            return msg;
        }

        public void SendComposing(ProxyConfig from, string to)
        {
            // No is-composing message is sent. The address is only added to ComposingSentTo, once
            // for each call, so repeats show up as duplicates.
            Post(() => { lock (ComposingSentTo) ComposingSentTo.Add(to); });
        }

        private void SetMessage(ChatMessage msg, MessageStatus state)
        {
            MessageStateChanged?.Invoke(msg, state);
        }

        // ---- local sounds ----
        public List<TonePlayer> Players { get { lock (_players) return _players.ToList(); } }

        public TonePlayer PlayTone(string deviceId, int freq1, int freq2, int onMs, int offMs, bool loop)
        {
            // The frequencies and offMs are dropped here, so the player never gets them.
            // liblinphone plays the tone from its frequencies and its on and off times.
            var p = new TonePlayer(this, deviceId, onMs, loop);
            lock (_players) _players.Add(p);
            return p;
        }

        internal void RemovePlayer(TonePlayer p)
        {
            lock (_players) _players.Remove(p);
        }

        private static readonly string DtmfKeys = "123A456B789C*0#D";
        private static readonly int[] DtmfRows = { 697, 770, 852, 941 };
        private static readonly int[] DtmfCols = { 1209, 1336, 1477, 1633 };

        /// <summary>Plays a DTMF key tone locally on the playback device.</summary>
        public TonePlayer PlayDtmf(char digit, int durationMs)
        {
            int i = DtmfKeys.IndexOf(char.ToUpperInvariant(digit));
            if (i < 0)
                return null;
            return PlayTone(PlaybackDevice, DtmfRows[i / 4], DtmfCols[i % 4], durationMs, 0, false);
        }

        // ---- the far end (called by a test or a try only) ----

        /// <summary>A call rings in on a line; autoAnswer: the caller asks for it to be answered at once (Call-Info answer-after).</summary>
        public Call RemoteRingIn(ProxyConfig to, string from, bool video, bool autoAnswer = false)
        {
            var call = new Call { Direction = CallDirection.Incoming, Remote = SipAddress.Parse(from), Proxy = to, AutoAnswerRequested = autoAnswer };
            call.CurrentParams.VideoEnabled = video;
            lock (_lock) _calls.Add(call);
            Post(() => SetCall(call, CallStatus.IncomingReceived, "Incoming call", 0));
            return call;
        }

        public void RemoteAnswer(Call call)
        {
            Post(() =>
            {
                if (call.State == CallStatus.OutgoingRinging || call.State == CallStatus.OutgoingEarlyMedia)
                    Connect(call);
            });
        }

        /// <summary>The far end refuses an outgoing call with a SIP status (486 Busy, 603 Decline...).</summary>
        public void RemoteDecline(Call call, int code)
        {
            Post(() =>
            {
                if (call.State == CallStatus.OutgoingRinging || call.State == CallStatus.OutgoingProgress)
                    EndCall(call, CallStatus.Error, code == 486 ? "Busy Here" : code == 603 ? "Declined" : "Call failed", code);
            });
        }

        public void RemoteHangUp(Call call)
        {
            Post(() => EndCall(call, CallStatus.End, "Call ended by remote", 0));
        }

        /// <summary>The far end re-INVITEs, turning video on or off.</summary>
        public void RemoteUpdate(Call call, bool video)
        {
            Post(() =>
            {
                call.RemoteVideoOffered = video;
                if (call.State == CallStatus.StreamsRunning)
                    SetCall(call, CallStatus.UpdatedByRemote, "Call updated by remote (video " + (video ? "on" : "off") + ")", 0);
            });
        }

        /// <summary>The media from the far end now rates this quality (0 bad to 5 best); the statistics are updated.</summary>
        public void RemoteQuality(Call call, float quality)
        {
            Post(() =>
            {
                call.Quality = quality;
                if (call.State == CallStatus.StreamsRunning)
                    RaiseStats(call);
            });
        }

        /// <summary>A NOTIFY inside a subscription.</summary>
        public void RemoteNotify(SipEvent subscription, string contentType, string body)
        {
            Post(() => NotifyReceived?.Invoke(subscription, contentType, body));
        }

        /// <summary>A NOTIFY outside any subscription (message-summary, check-sync), sent from the line's own address.</summary>
        public void RemoteNotify(ProxyConfig to, string eventName, string contentType, string body)
        {
            var ev = new SipEvent { Name = eventName, Proxy = to, From = to.Identity, Resource = to.Identity };
            Post(() => NotifyReceived?.Invoke(ev, contentType, body));
        }

        public void RemoteSendMessage(ProxyConfig to, string from, string contentType, string text)
        {
            var msg = new ChatMessage { Proxy = to, From = SipAddress.Parse(from), ContentType = contentType, Text = text };
            Post(() => MessageReceived?.Invoke(msg));
        }

        public void RemoteComposing(ProxyConfig to, string from, bool composing)
        {
            var remote = SipAddress.Parse(from);
            Post(() => IsComposingReceived?.Invoke(to, remote, composing));
        }

        // ---- call helpers (worker thread) ----
        private void Connect(Call call)
        {
            call.CurrentParams.MediaEncryption = MediaEncryption;
            SetCall(call, CallStatus.Connected, "Connected", 200);
            SetCall(call, CallStatus.StreamsRunning, "Streams running", 0);
            RaiseStats(call);
        }

        private void RaiseStats(Call call)
        {
            var audio = AudioPayloadTypes.FirstOrDefault(p => p.Enabled);
            var video = call.CurrentParams.VideoEnabled ? VideoPayloadTypes.FirstOrDefault(p => p.Enabled) : null;
            CallStatsUpdated?.Invoke(call, new CallStats
            {
                Quality = call.Quality,
                AudioCodec = audio?.MimeType,
                VideoCodec = video?.MimeType,
                DownloadBandwidth = (audio?.Bitrate ?? 0) + (video?.Bitrate ?? 0),
                UploadBandwidth = (audio?.Bitrate ?? 0) + (video?.Bitrate ?? 0),
            });
        }

        private void SetCall(Call call, CallStatus state, string message, int code)
        {
            call.State = state;
            CallStateChanged?.Invoke(call, state, message, code);
        }

        private void EndCall(Call call, CallStatus state, string message, int code)
        {
            lock (_lock)
            {
                if (!_calls.Contains(call))
                    return;
            }
            if (call.IsRecording)
                WriteRecording(call);
            SetCall(call, state, message, code);
            lock (_lock) _calls.Remove(call);
            var conf = call.Conference;
            if (conf != null)
            {
                conf.Participants.Remove(call);
                call.Conference = null;
                if (conf.Participants.Count == 0 && Conference == conf)
                {
                    Conference = null;
                    ConferenceStateChanged?.Invoke(conf, false);
                }
            }
            SetCall(call, CallStatus.Released, message, code);
        }
    }
}
