/*
 * Role of the monitored party in a dialog: initiator, recipient, or None.
 */
namespace com.daldator.eqall.core.Enums
{
    public enum DialogStateDirection
    {
        None,
        Initiator,
        Recipient
    }
}
