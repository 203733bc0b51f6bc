/*
 * Tracks the active navigation page, the badge data for missed calls and unread messages, and a
 * tooltip for each of five navigation targets. Setting ActivePage to a new value recomputes the
 * tooltips so that the target for the current page shows none. The tooltip and badge properties
 * notify on each assignment, ActivePage notifies only when its value changes, and LastPage never
 * notifies.
 */
using com.daldator.eqall.core.Model;
using com.daldator.eqall.windows.Enums;
using com.daldator.eqall.windows.Interfaces;
using com.daldator.eqall.windows.Services;

namespace com.daldator.eqall.windows.ViewModel
{
    public class NavigationViewModel : ViewModelBase, ISubscribeEvents
    {
        private NavigationType _activePage;
        private int _missedCalls;
        private bool _hasUnreadMessages;
        private string _recentsTooltip, _contactsTooltip, _dialpadTooltip, _chatTooltip, _settingsTooltip;

        /// <summary>
        /// This is a plain auto-property, so assigning it raises no change notification.
        /// </summary>
        public NavigationType LastPage { get; set; }

        /// <summary>
        /// An assignment equal to the current value is ignored, so the tooltips stay null until the
        /// first change away from the default NavigationType value. On a change, all five tooltips
        /// are reset to their labels and then the one for the new page is cleared. For example,
        /// moving from Recents to Contacts restores "Recents" and sets ContactsTooltip to null.
        /// Chat and MessageComposing both clear ChatTooltip, and any other page leaves all five
        /// set.
        /// </summary>
        public NavigationType ActivePage
        {
            get { return _activePage; }
            set
            {
                if (_activePage != value)
                {
                    _activePage = value;
                    RecentsTooltip = "Recents";
                    ContactsTooltip = "Contacts";
                    DialpadTooltip = "Dialpad";
                    ChatTooltip = "Chat";
                    SettingsTooltip = "Settings";
                    switch (_activePage)
                    {
                        case NavigationType.Recents:
                            RecentsTooltip = null;
                            break;
                        case NavigationType.Contacts:
                            ContactsTooltip = null;
                            break;
                        case NavigationType.Dialpad:
                            DialpadTooltip = null;
                            break;
                        case NavigationType.Chat:
                        case NavigationType.MessageComposing:
                            ChatTooltip = null;
                            break;
                        case NavigationType.Settings:
                            SettingsTooltip = null;
                            break;
                    }
                    // This is raised after the tooltip updates, so their notifications come before
                    // the ActivePage one.
                    OnPropertyChanged("ActivePage");
                }
            }
        }

        public string RecentsTooltip
        {
            get { return _recentsTooltip; }
            set { _recentsTooltip = value; OnPropertyChanged("RecentsTooltip"); }
        }

        public string ContactsTooltip
        {
            get { return _contactsTooltip; }
            set { _contactsTooltip = value; OnPropertyChanged("ContactsTooltip"); }
        }

        public string DialpadTooltip
        {
            get { return _dialpadTooltip; }
            set { _dialpadTooltip = value; OnPropertyChanged("DialpadTooltip"); }
        }

        public string ChatTooltip
        {
            get { return _chatTooltip; }
            set { _chatTooltip = value; OnPropertyChanged("ChatTooltip"); }
        }

        public string SettingsTooltip
        {
            get { return _settingsTooltip; }
            set { _settingsTooltip = value; OnPropertyChanged("SettingsTooltip"); }
        }

        /// <summary>
        /// The setter stores any int it is given, negative values included, since no bound is
        /// applied.
        /// </summary>
        public int UIMissedCallsCount
        {
            get { return _missedCalls; }
            set { _missedCalls = value; OnPropertyChanged("UIMissedCallsCount"); }
        }

        public bool HasUnreadMessages
        {
            get { return _hasUnreadMessages; }
            set { _hasUnreadMessages = value; OnPropertyChanged("HasUnreadMessages"); }
        }

        public NavigationViewModel()
        {
        }

        public void SubscribeForEvents()
        {
            // No UI events to subscribe to for now
        }

        public void UnsubscribeEvents()
        {
            // No UI events to subscribe to for now
        }

        public void UpdateNotifications()
        {

        }
    }
}
