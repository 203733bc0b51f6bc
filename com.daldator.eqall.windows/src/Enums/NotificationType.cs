/*
 * Kind of a notification, from information through error to call and message.
 */
namespace com.daldator.eqall.windows.Enums
{
    public enum NotificationType
    {
        Information,
        Success,
        Warning,
        Error,
        Call,
        Message
    }
}
