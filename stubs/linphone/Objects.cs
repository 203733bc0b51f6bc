// Stands in for the objects of liblinphone, the native SIP/media engine (a host library that is
// not here): addresses, proxy configs, calls, events, chat messages, conferences, devices and
// payload types. Only what the core and the tests use.
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;

namespace SipEngine
{
    public enum CoreState { Off, Startup, On, Shutdown }
    public enum RegistrationStatus { None, Progress, Ok, Cleared, Failed }
    public enum CallStatus
    {
        Idle, IncomingReceived, OutgoingInit, OutgoingProgress, OutgoingRinging, OutgoingEarlyMedia,
        Connected, StreamsRunning, Pausing, Paused, Resuming, PausedByRemote, UpdatedByRemote, Updating,
        Referred, Error, End, Released
    }
    public enum CallDirection { Outgoing, Incoming }
    public enum SubscriptionStatus { None, OutgoingProgress, IncomingReceived, Active, Terminated, Error }
    public enum PublishStatus { None, Progress, Ok, Error, Cleared }
    public enum MessageStatus { Idle, InProgress, Delivered, NotDelivered }
    public enum Encryption { None, SRTP, ZRTP, DTLS }
    public enum AvpfMode { Default, Disabled, Enabled }

    /// <summary>Base of every engine object: a handle that stands for the native pointer.</summary>
    public abstract class EngineObject
    {
        private static long _lastHandle;
        /// <summary>
        /// Each object takes the next number from one process-wide counter that starts at 1, so its
        /// handle is unique and never zero but points at no native memory, unlike a liblinphone
        /// object's handle.
        /// </summary>
        public IntPtr Handle { get; } = new IntPtr(Interlocked.Increment(ref _lastHandle));
    }

    public class SipAddress
    {
        public string DisplayName { get; set; }
        public string User { get; set; }
        public string Domain { get; set; }
        public int Port { get; set; }

        /// <summary>Parses "Name &lt;sip:user@domain:port;params&gt;" or "sip:user@domain:port". Null when no domain.</summary>
        public static SipAddress Parse(string uri)
        {
            if (string.IsNullOrWhiteSpace(uri))
                return null;
            var a = new SipAddress();
            string s = uri.Trim();
            int lt = s.IndexOf('<');
            if (lt >= 0)
            {
                a.DisplayName = s.Substring(0, lt).Trim().Trim('"');
                int gt = s.IndexOf('>', lt);
                s = gt > lt ? s.Substring(lt + 1, gt - lt - 1) : s.Substring(lt + 1);
            }
            if (s.StartsWith("sip:", StringComparison.OrdinalIgnoreCase)) s = s.Substring(4);
            else if (s.StartsWith("sips:", StringComparison.OrdinalIgnoreCase)) s = s.Substring(5);
            // Parameters and headers after ';' or '?' are dropped, and only the display name,
            // user, domain and port are kept, whereas liblinphone's address keeps URI parameters
            // and headers.
            int cut = s.IndexOfAny(new[] { ';', '?' });
            if (cut >= 0) s = s.Substring(0, cut);
            int at = s.LastIndexOf('@');
            if (at >= 0)
            {
                a.User = s.Substring(0, at);
                s = s.Substring(at + 1);
            }
            int colon = s.LastIndexOf(':');
            if (colon >= 0)
            {
                int port;
                if (!int.TryParse(s.Substring(colon + 1), out port))
                    return null;
                a.Port = port;
                s = s.Substring(0, colon);
            }
            a.Domain = s;
            return string.IsNullOrEmpty(a.Domain) ? null : a;
        }

        internal string AsUri()
        {
            return "sip:" + (string.IsNullOrEmpty(User) ? "" : User + "@") + Domain + (Port > 0 ? ":" + Port : "");
        }
    }

    public class ProxyConfig : EngineObject
    {
        public SipAddress Identity { get; set; } = new SipAddress();
        public string ServerHost { get; set; }
        public int ServerPort { get; set; }
        public string Transport { get; set; } = "UDP";
        public string Route { get; set; }
        public int Expires { get; set; } = 3600;
        public string AuthUser { get; set; }
        public string Realm { get; set; }
        public string Password { get; set; }
        public AvpfMode Avpf { get; set; }
        public string StunServer { get; set; }
        public RegistrationStatus State { get; internal set; }
    }

    public class CallParams
    {
        public bool VideoEnabled { get; set; }
        public bool LowBandwidth { get; set; }
        public bool EarlyMediaSending { get; set; }
        public Encryption MediaEncryption { get; set; }
        public string Replaces { get; set; }
        /// <summary>Whether the camera is sent from the start of a video call.</summary>
        public bool CameraEnabled { get; set; } = true;
    }

    public class Call : EngineObject
    {
        private readonly StringBuilder _dtmfs = new StringBuilder();
        internal DateTime RecordStart;

        public string CallId { get; } = Guid.NewGuid().ToString("N");
        public CallDirection Direction { get; internal set; }
        public SipAddress Remote { get; internal set; }
        public ProxyConfig Proxy { get; internal set; }
        public CallStatus State { get; internal set; }
        public CallParams CurrentParams { get; internal set; } = new CallParams();
        public bool AutoAnswerRequested { get; internal set; }
        public bool MicrophoneMuted { get; set; }
        public bool SpeakerMuted { get; set; }
        public bool CameraEnabled { get; internal set; } = true;
        /// <summary>Whether the far end's last re-INVITE offered video.</summary>
        public bool RemoteVideoOffered { get; internal set; }
        /// <summary>The quality rating of the far end's media, 0 (bad) to 5 (best), as its statistics report it.</summary>
        public float Quality { get; internal set; } = 5f;
        public Conference Conference { get; internal set; }
        public string RecordFile { get; internal set; }
        internal bool IsRecording { get; set; }
        /// <summary>Where the far end was sent by a transfer (REFER), with Replaces for an attended one.</summary>
        public string ReferTo { get; internal set; }

        /// <summary>The DTMF digits the far end has received on this call.</summary>
        public string DtmfsReceivedByRemote { get { lock (_dtmfs) return _dtmfs.ToString(); } }

        internal void AddDtmf(char digit)
        {
            lock (_dtmfs) _dtmfs.Append(digit);
        }
    }

    public class CallStats
    {
        public float Quality { get; internal set; }
        public string AudioCodec { get; internal set; }
        public string VideoCodec { get; internal set; }
        public double DownloadBandwidth { get; internal set; }
        public double UploadBandwidth { get; internal set; }
        public double ReceiveLossRate { get; internal set; }
        public double SendLossRate { get; internal set; }
        public double JitterBuffer { get; internal set; }
    }

    public class Conference : EngineObject
    {
        internal List<Call> Participants { get; } = new List<Call>();
    }

    /// <summary>A subscription, an incoming NOTIFY out of any subscription, or a publication.</summary>
    public class SipEvent : EngineObject
    {
        public string Name { get; internal set; }
        public ProxyConfig Proxy { get; internal set; }
        public SipAddress From { get; internal set; }
        public SipAddress Resource { get; internal set; }
        public bool IsPublish { get; internal set; }
    }

    public class ChatMessage : EngineObject
    {
        public ProxyConfig Proxy { get; internal set; }
        public SipAddress From { get; internal set; }
        public string ContentType { get; internal set; }
        public string Text { get; internal set; }
    }

    public class SoundDevice
    {
        public string Id { get; internal set; }
        public string Name { get; internal set; }
        public bool CanCapture { get; internal set; }
        public bool CanPlay { get; internal set; }
    }

    public class PayloadType
    {
        public string MimeType { get; internal set; }
        public int ClockRate { get; internal set; }
        public int Channels { get; internal set; }
        internal int Bitrate { get; set; }
        public bool Enabled { get; set; } = true;
        public string Fmtp { get; set; }
    }

    /// <summary>A tone played on one device (ring, ring-back, connection sounds, local DTMF).</summary>
    public class TonePlayer
    {
        private readonly Core _core;
        private Timer _end;

        internal TonePlayer(Core core, string deviceId, int onMs, bool loop)
        {
            _core = core;
            DeviceId = deviceId;
            Loop = loop;
            if (!loop)
                _end = new Timer(o => Stop(), null, onMs, Timeout.Infinite);
        }

        public string DeviceId { get; }
        public bool Loop { get; }

        public void Stop()
        {
            _end?.Dispose();
            _end = null;
            _core.RemovePlayer(this);
        }
    }
}
