/*
 * Value sets for the engine wrappers and the views. Some members share a number with another
 * member, so both names stand for one value.
 */
namespace com.daldator.eqall.core.linphone
{
    public enum RegistrationState
    {
        None,
        Progress,
        Ok,
        Cleared,
        Failed,
        RefreshingRequested,
        /// <summary>
        /// This has the same value as Ok (2).
        /// </summary>
        RegistrationOk = Ok
    }

    public enum Reason
    {
        None,
        Unauthorized,
        Forbidden,
        NotFound,
        NotAnswered,
        Busy,
        Declined,
        IOError,
        Unknown
    }

    public enum SubscriptionState
    {
        None,
        Outgoing_Initial,
        Incoming_Received,
        Outgoing_Progress,
        Active,
        Terminated,
        Error,
        Deleted
    }

    public enum PublishState
    {
        None,
        Progress,
        Ok,
        Error,
        Cleared
    }

    public enum GlobalState
    {
        Off,
        Startup,
        On,
        Shutdown
    }

    public enum PresenceBasicStatus
    {
        Open,
        Closed
    }

    public enum AVPFMode
    {
        AVPF_MODE_OFF,
        AVPF_MODE_EXPLICIT,
        /// <summary>
        /// This has the same value as AVPF_MODE_EXPLICIT (1).
        /// </summary>
        ENABLED = AVPF_MODE_EXPLICIT
    }

    /// <summary>
    /// CallParams converts the engine's encryption to this enum by number: None 0, SRTP 1, ZRTP 2,
    /// DTLS 3. Reordering these members changes that mapping.
    /// </summary>
    public enum MediaEncryption
    {
        None,
        SRTP,
        ZRTP,
        DTLS
    }

    public enum CallDir
    {
        Outgoing,
        Incoming
    }

    public enum ChatMessageState
    {
        Idle,
        InProgress,
        Delivered,
        Faiure
    }

    public enum QualityIndicator
    {
        Unknown,
        VeryBad,
        Bad,
        Poor,
        /// <summary>
        /// FairlyBad equals Poor (3), so Average after it is 4.
        /// </summary>
        FairlyBad = Poor,
        Average,
        Excellent,
        /// <summary>
        /// Exceptional and Great both equal Excellent (5). When such a value is turned into text,
        /// .NET does not fix which of the equal names it gives.
        /// </summary>
        Exceptional = Excellent,
        Great = Excellent
    }

    public enum LogLevel
    {
        Debug,
        Trace,
        Message,
        Warning,
        Error,
        Fatal
    }

    public enum LinphoneCommandType
    {
        linphoneCommandAccepted,
        linphoneCommandDeclined
    }
}
