namespace com.daldator.eqall.core.linphone
{
    /// <summary>A subscription, a publication or an incoming NOTIFY of a line.</summary>
    public class Event : LinphoneObject
    {
        internal readonly SipEngine.SipEvent Native;

        internal Event(SipEngine.SipEvent native, string accountId) : base(native.Handle)
        {
            Native = native;
            AccountId = accountId;
            From = new Address(native.From);
            Resource = new Address(native.Resource);
        }

        public string Name => Native.Name;
        /// <summary>The line's side of the event.</summary>
        public Address From { get; }
        /// <summary>The resource subscribed to or published.</summary>
        public Address Resource { get; }
        public string AccountId { get; }
    }
}
