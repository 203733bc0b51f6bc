/*
 * Copies the parts of an engine SIP address into read-only values. A null engine address gives
 * empty strings and port 0.
 */
using SipEngine;

namespace com.daldator.eqall.core.linphone
{
    public class Address
    {
        internal Address(SipAddress address)
        {
            Username = address?.User ?? string.Empty;
            Domain = address?.Domain ?? string.Empty;
            Port = address?.Port ?? 0;
            DisplayName = address?.DisplayName ?? string.Empty;
        }

        public string Username { get; }
        public string Domain { get; }
        public int Port { get; }
        public string DisplayName { get; }

        public override string ToString()
        {
            // Port 0 is left out: user 100, domain host and port 5060 give "sip:100@host:5060",
            // while port 0 gives "sip:100@host".
            return "sip:" + Username + "@" + Domain + (Port > 0 ? ":" + Port : "");
        }
    }
}
