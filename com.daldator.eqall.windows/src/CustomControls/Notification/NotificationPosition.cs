/*
 * Four screen corners at which a notification can be placed.
 */
namespace com.daldator.eqall.windows.CustomControls.Notification
{
    public enum NotificationPosition
    {
        TopLeft,
        TopRight,
        BottomLeft,
        BottomRight
    }
}
