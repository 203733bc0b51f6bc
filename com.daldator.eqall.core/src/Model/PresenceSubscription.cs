using com.daldator.eqall.core.linphone;

namespace com.daldator.eqall.core.Model
{
    /// <summary>
    /// The presence publication of a line.
    /// </summary>
    public class PresenceSubscription
    {
        public Event PresenceEvent { get; set; }
        public string TupleId { get; set; }
        public PublishState State { get; set; }
        public string AccountId { get; set; }
    }
}
