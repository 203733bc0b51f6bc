/*
 * Contract for objects that subscribe to and unsubscribe from events and refresh notifications.
 */
namespace com.daldator.eqall.windows.Interfaces
{
    public interface ISubscribeEvents
    {
        void SubscribeForEvents(); 
        void UnsubscribeEvents();
        void UpdateNotifications();
    }

}
