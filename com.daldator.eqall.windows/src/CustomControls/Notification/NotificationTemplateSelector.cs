/*
 * Chooses a DataTemplate for notification items by view model type. NotificationViewModel,
 * CallViewModel and ChatMessageViewModel each map to a named resource looked up from the
 * container. Any other item falls back to the base selector.
 */
using com.daldator.eqall.windows.ViewModel;
using System.Windows;
using System.Windows.Controls;

namespace com.daldator.eqall.windows.CustomControls.Notification
{
    public class NotificationTemplateSelector : DataTemplateSelector
    {
        /// <summary>
        /// Each template is looked up on first use and then reused for every later item of that
        /// type. If the lookup yields null, for example because the container is null or the
        /// resource is not a DataTemplate, the field stays null and the next call tries again.
        /// </summary>
        private DataTemplate _notificationTemplate;
        private DataTemplate _callViewTemplate;
        private DataTemplate _chatMessageTemplate;
        /// <summary>
        /// The type tests run in order, so an item that matches more than one type gets the
        /// template of the first match.
        /// </summary>
        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            if (item is NotificationViewModel)
            {
                if (_notificationTemplate == null)
                {
                    _notificationTemplate = ((FrameworkElement)container)?.FindResource("CustomNotificationTemplate") as DataTemplate;
                }
                return _notificationTemplate;
            }
            if (item is CallViewModel)
            {
                if (_callViewTemplate == null)
                {
                    _callViewTemplate = ((FrameworkElement)container)?.FindResource("NewCallTemplate") as DataTemplate;
                }
                return _callViewTemplate;
            }
            if (item is ChatMessageViewModel)
            {
                if (_chatMessageTemplate == null)
                {
                    _chatMessageTemplate = ((FrameworkElement)container)?.FindResource("NewMessageTemplate") as DataTemplate;
                }
                return _chatMessageTemplate;
            }


            return base.SelectTemplate(item, container);
        }
    }
}
