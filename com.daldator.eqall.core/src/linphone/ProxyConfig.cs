/*
 * Wraps an engine line. Each read of IdentityAddress builds a new Address from the engine's
 * identity.
 */
namespace com.daldator.eqall.core.linphone
{
    /// <summary>A line as the engine registers it.</summary>
    public class ProxyConfig : LinphoneObject
    {
        internal readonly SipEngine.ProxyConfig Native;

        internal ProxyConfig(SipEngine.ProxyConfig native) : base(native.Handle)
        {
            Native = native;
        }

        public Address IdentityAddress => new Address(Native.Identity);
    }
}
