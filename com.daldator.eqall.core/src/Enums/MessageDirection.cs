/*
 * Direction of a chat message; OUTBOUND shares Outgoing's value and compares equal to it.
 */
namespace com.daldator.eqall.core.Enums
{
    public enum MessageDirection
    {
        Incoming,
        Outgoing,
        OUTBOUND = Outgoing
    }
}
