/*
 * Holds a notification's title, message and type for display, and raises a change notification on
 * each assignment, even when the value is unchanged.
 */
using System.Windows;
using com.daldator.eqall.windows.Enums;

namespace com.daldator.eqall.windows.ViewModel
{
    public class NotificationViewModel : ViewModelBase
    {
        private string _title;
        private string _message;
        private NotificationType _type;

        #region getters-setters
        public string Title
        {
            get { return _title; }
            set
            {
                _title = value;
                OnPropertyChanged("Title");
            }
        }

        public string Message
        {
            get { return _message; }
            set
            {
                _message = value;
                OnPropertyChanged("Message");
            }
        }

        public NotificationType Type
        {
            get { return _type; }
            set
            {
                _type = value;
                OnPropertyChanged("Type");
            }
        }

        /// <summary>
        /// The value is computed and never stored: every read returns Visible, and no change
        /// notification is ever raised for it.
        /// </summary>
        public Visibility CloseButtonVisibility
        {
            get { return Visibility.Visible; }
        }
        #endregion

        public NotificationViewModel()
        {
        }
    }
}
