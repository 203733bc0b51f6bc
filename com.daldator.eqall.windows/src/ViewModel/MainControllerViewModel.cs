/*
 * Acts as the root view model of the main window: it lazily builds the child view models, which
 * share the services held by ServiceManager.Instance, and routes their request events into
 * navigation, calling and chat actions. SubscribeForEvents must run first. It creates the children
 * through their getters, has each one subscribe, hooks their events here and then starts the
 * contact service. UnsubscribeEvents detaches the same handlers. The shared state is
 * NavigationModel's ActivePage and LastPage, which most handlers read or overwrite to switch the
 * visible page.
 */
using log4net;
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using com.daldator.eqall.core.Interfaces;
using com.daldator.eqall.core.linphone;
using com.daldator.eqall.core.Model;
using com.daldator.eqall.windows.Args;
using com.daldator.eqall.windows.Enums;
using com.daldator.eqall.windows.Services;
using com.daldator.eqall.windows.Utilities;

namespace com.daldator.eqall.windows.ViewModel
{
    /// <summary>
    /// Child view models are exposed as properties so the view can bind to them. Derived flags such
    /// as IsDashboardDocked are computed from the two private booleans.
    /// </summary>
    public class MainControllerViewModel : ViewModelBase, Interfaces.ISubscribeEvents
    {
        #region member-vars

        /// <summary>
        /// Together with _isIncallFullScreen, this backs IsDashboardDocked, so both setters
        /// re-raise that property's change notification.
        /// </summary>
        private bool _isAccountLogged      = false;
        private bool _isIncallFullScreen   = false;
        private string _appTitle            = "eQall";

        /// <summary>
        /// All of these except _settingsViewModel stay null until their property getter first runs.
        /// The getters then create each one once and reuse it.
        /// </summary>
        private DialpadViewModel _dialPadViewModel;
        private CallHistoryViewModel _historyViewModel;
        private LocalContactViewModel _defaultContactViewModel;
        private ContactEditViewModel _contactEditViewModel;
        private ServiceNotificationViewModel _serviceNotificationViewModel;
        private ConversationListViewModel _conversationViewModel;

        private ChatMessagesListViewModel _messagesViewModel;
        private SettingsViewModel _settingsViewModel;
        private NavigationViewModel _navigationViewModel;
        private CallsViewModel _callsViewModel;
        private ContactsViewModel _contactsViewModel;
        private MPKViewModel _mpkViewModel;

        private bool _showVideomailIndicator = false;
		private bool _isDialpadOpened = false;

		private static readonly ILog LOG = LogManager.GetLogger(typeof(MainControllerViewModel));

        #endregion member-vars

        /// <summary>
        /// SettingsViewModel is the only child created eagerly. SettingsModel has no lazy fallback,
        /// so it depends on this assignment.
        /// </summary>
        public MainControllerViewModel()
        {
            _isAccountLogged    = false;
            _settingsViewModel  = new SettingsViewModel();
        }
        #region event-handlers

        /// <summary>
        /// The reset runs before the count is read, so while Recents is the visible page the badge
        /// takes the value after the reset.
        /// </summary>
        private void OnMissedCallsCountChanged(object sender, EventArgs args)
        {
            if (NavigationModel.ActivePage == NavigationType.Recents)
            {
                HistoryModel.ResetLastMissedCallTime();
            }

            NavigationModel.UIMissedCallsCount = HistoryModel.UnseenMissedCallsCount;
        }

        /// <summary>
        /// Any positive total raises the unread flag. Zero or a negative value clears it.
        /// </summary>
        private void OnUnreadMessagesCountChanged(object sender, int totalUnread)
        {
            NavigationModel.HasUnreadMessages = (totalUnread > 0);
        }
        #endregion event-handlers

        #region properties

        public string AppTitle
        {
            get { return _appTitle; }
            set
            {
                _appTitle = value;
                OnPropertyChanged(nameof(AppTitle));
            }
        }

        /// <summary>
        /// Besides its own notification, the setter raises change events for dependent property
        /// names, so bindings on them re-read after a login change.
        /// </summary>
        public bool IsAccountLogged { 
            get { return _isAccountLogged; } 
            set {
                _isAccountLogged = value;
                OnPropertyChanged(nameof(IsAccountLogged));
                OnPropertyChanged(nameof(IsDashboardDocked));
                OnPropertyChanged("IsViewExpandable");
                OnPropertyChanged("IsNavigationAllowed");
            }
        }

        /// <summary>
        /// Passes through to CallsModel. Change notifications for it reach this object through
        /// OnCallsViewPropertyChanged.
        /// </summary>
        public bool RenderIncomingCall
        {
            get { return CallsModel.RenderIncomingCall; }
        }
        public bool RenderActiveCall
        {
            get { return CallsModel.RenderActiveCall; }
        }

        /// <summary>
        /// Toggling full screen changes what depends on it, so every dependent property name is
        /// re-raised for the bindings.
        /// </summary>
        public bool IsInCallFullScreen { 
            get { return _isIncallFullScreen; } 
            set {
                _isIncallFullScreen = value;
                OnPropertyChanged(nameof(IsInCallFullScreen));
                OnPropertyChanged(nameof(IsDashboardDocked));
                OnPropertyChanged("IsMainMenuVisible");
                OnPropertyChanged("IsCallPanelBorderVisible");
                OnPropertyChanged("IsNavigationAllowed");
                OnPropertyChanged("IsDialpadDocked");
            }
        }

        /// <summary>
        /// The value is derived, not stored. Logged in and not full screen gives true; entering
        /// full screen while logged in gives false. The setter only re-raises notifications.
        /// </summary>
        public bool IsDashboardDocked {
            get { return (_isAccountLogged && !_isIncallFullScreen); }
            set
            {
                OnPropertyChanged(nameof(IsDashboardDocked));
                OnPropertyChanged("IsNavigationAllowed");
            }
        }

        public bool IsDialpadOpened
        {
            get { return _isDialpadOpened; }
            set
            {
                _isDialpadOpened = value;
                OnPropertyChanged(nameof(IsDialpadOpened));
            }
        }

        public bool ShowVideomailIndicator
        {
            get { return _showVideomailIndicator; }
            set {
                _showVideomailIndicator = value;
                OnPropertyChanged(nameof(ShowVideomailIndicator));
            }
        }

        /// <summary>
        /// Reading this first forces CallsModel and ContactsModel to be built. Because every getter
        /// goes through ContactsModel, all children receive the same ContactsViewModel instance.
        /// </summary>
        public DialpadViewModel DialpadModel {
            get { return _dialPadViewModel ?? (_dialPadViewModel = new DialpadViewModel(CallsModel, ContactsModel)); }
        }

        public CallHistoryViewModel HistoryModel
        {
            // History resolves entries against the shared ContactsModel, which is created here if
            // it does not exist yet.
            get { return _historyViewModel ?? (_historyViewModel = new CallHistoryViewModel(ServiceManager.Instance.HistoryService, ContactsModel)); }
        }

        public ContactsViewModel ContactsModel
        {
            get { return _contactsViewModel ?? (_contactsViewModel = new ContactsViewModel(ServiceManager.Instance.ContactService)); }
        }

        public CallsViewModel CallsModel
        {
            get { return _callsViewModel ?? (_callsViewModel = new CallsViewModel(ServiceManager.Instance.LinphoneService, ContactsModel)); }
        }

        public MPKViewModel MpkModel
        {
            get { return _mpkViewModel ?? (_mpkViewModel = new MPKViewModel()); }
        }

        public LocalContactViewModel DefaultContactModel
        {
            // Building this first builds CallsModel, which in turn builds ContactsModel.
            get { return _defaultContactViewModel ?? (_defaultContactViewModel = new LocalContactViewModel(CallsModel)); }
        }

        public ContactEditViewModel ContactModel
        {
            get { return _contactEditViewModel ?? (_contactEditViewModel = new ContactEditViewModel(ServiceManager.Instance.ContactService)); }
        }

        public ServiceNotificationViewModel ServiceNotificationModel
        {
            get { return _serviceNotificationViewModel ?? (_serviceNotificationViewModel = new ServiceNotificationViewModel(ServiceManager.Instance.LinphoneService)); }
        }

        public ConversationListViewModel ConversationsModel
        {
            get { return _conversationViewModel ?? (_conversationViewModel = new ConversationListViewModel(ServiceManager.Instance.ChatService, ContactsModel)); }
        }

        public ChatMessagesListViewModel ChatMessagesModel
        {
            // The dependency chain is ChatMessagesModel, then ConversationsModel, then
            // ContactsModel, so the first read builds all three in that order.
            get { return _messagesViewModel ?? (_messagesViewModel = new ChatMessagesListViewModel(ServiceManager.Instance.ChatService, ConversationsModel)); }
        }

        /// <summary>
        /// Returns the instance made in the constructor. It is never null after construction.
        /// </summary>
        public SettingsViewModel SettingsModel {
            get
            {
                return _settingsViewModel;
            } 
        }

        /// <summary>
        /// The setter can swap the navigation model. Handlers read this property on every call, so
        /// they always act on whichever instance is current.
        /// </summary>
        public NavigationViewModel NavigationModel
        {
            get { return _navigationViewModel ?? (_navigationViewModel = new NavigationViewModel()); }
            set { _navigationViewModel = value; }
        }

        #endregion properties

        #region ISubscribeEvents Members

        /// <summary>
        /// Each child subscribes to its own sources before this method hooks the child's events.
        /// One MakeCallRequested handler serves history, chat, contacts, dialpad, service
        /// notifications and MPK. One StartChatRequested handler serves calls, history,
        /// conversations and contacts.
        /// </summary>
        public void SubscribeForEvents()
        {
            LOG.Debug("Subscribing for model events");

            DialpadModel.SubscribeForEvents();
            HistoryModel.SubscribeForEvents();
            ContactsModel.SubscribeForEvents();
            DefaultContactModel.SubscribeForEvents();
            ServiceNotificationModel.SubscribeForEvents();
            ConversationsModel.SubscribeForEvents();
            SettingsModel.SubscribeForEvents();
            MpkModel.SubscribeForEvents();
            ChatMessagesModel.SubscribeForEvents();
            CallsModel.SubscribeForEvents();

            #region calls

            // Call events drive page changes when call views open or close. Selected property
            // changes are forwarded so RenderIncomingCall and RenderActiveCall refresh.
            CallsModel.CallViewDestroyed    += OnCallViewDestroyed;
            CallsModel.ViewActivated        += OnViewActivated;
            CallsModel.PropertyChanged      += OnCallsViewPropertyChanged;
            CallsModel.StartChatRequest     += StartChatRequested;

            #endregion

            #region history

            // Both the history and contacts lists raise NewContactAdded. Either source opens the
            // same add-contact editor through OnAddContact.
            HistoryModel.MissedCallsCountChanged    += OnMissedCallsCountChanged;
            HistoryModel.NewContactAdded            += OnAddContact;
            HistoryModel.StartChatRequested         += StartChatRequested;
            HistoryModel.MakeCallRequested          += MakeCallRequested;

            #endregion

            #region conversations

            ConversationsModel.UnreadMessagesCountChanged   += OnUnreadMessagesCountChanged;
            ConversationsModel.StartChatRequested           += StartChatRequested;

            #endregion

            #region chat

            ChatMessagesModel.GoToChatsRequested                   += OnGoToChats;
            ChatMessagesModel.MakeCallRequested                     += MakeCallRequested;

            #endregion
            #region contacts

            ContactsModel.NewContactAdded           += OnAddContact;
            ContactsModel.ContactUpdateRequested    += OnUpdateContact;
            ContactsModel.ContactDeleteRequested    += OnDeleteContact;
            ContactsModel.StartChatRequested        += StartChatRequested;
            ContactsModel.MakeCallRequested         += MakeCallRequested;
            // This event comes from the contact editor (ContactModel), not the contacts list
            // (ContactsModel). Saving or cancelling there leads back to the Contacts page.
            ContactModel.GoToContactsRequested     += OnGoToContacts;
            #endregion

            #region dialer

            DialpadModel.MakeCallRequested          += MakeCallRequested;

            #endregion

            #region service-notifications

            ServiceNotificationModel.MakeCallRequested  += MakeCallRequested;

            #endregion

            #region mpk

            MpkModel.MakeCallRequested                  += MakeCallRequested;
            MpkModel.InterceptCallRequested             += InterceptCallRequested;
            #endregion

            #region default-contact
            DefaultContactModel.NavigateCallViewEvent   += OnRestoreCallView;
            #endregion

            #region app
            // ServiceManager.Instance is a singleton, so this subscription keeps this object
            // reachable from it until UnsubscribeEvents removes the handler.
            ServiceManager.Instance.DefaultAccountChanged += OnAccountChanged;
            #endregion

            // contact-service explicitly start after subscribing for model-events, so that view-models are ready before loading and firing model-events.
            ServiceManager.Instance.ContactService.Start();
        }

        /// <summary>
        /// Children are told to unsubscribe first, then this object's handlers are removed.
        /// Removing a handler that was never added is a no-op for C# events. Because the getters
        /// are lazy, calling this before subscribing still creates each child.
        /// </summary>
        public void UnsubscribeEvents()
        {
            DialpadModel.UnsubscribeEvents();
            HistoryModel.UnsubscribeEvents();
            ContactsModel.UnsubscribeEvents();
            DefaultContactModel.UnsubscribeEvents();
            ServiceNotificationModel.UnsubscribeEvents();
            ConversationsModel.UnsubscribeEvents();
            SettingsModel.UnsubscribeEvents();
            MpkModel.UnsubscribeEvents();
            ChatMessagesModel.UnsubscribeEvents();
            CallsModel.UnsubscribeEvents();


            #region history

            HistoryModel.MissedCallsCountChanged    -= OnMissedCallsCountChanged;
            HistoryModel.StartChatRequested         -= StartChatRequested;
            HistoryModel.MakeCallRequested          -= MakeCallRequested;

            #endregion

            #region chat

            ChatMessagesModel.GoToChatsRequested -= OnGoToChats;
            ChatMessagesModel.MakeCallRequested   -= MakeCallRequested;

            #endregion

            #region conversations

            ConversationsModel.UnreadMessagesCountChanged -= OnUnreadMessagesCountChanged;
            ConversationsModel.StartChatRequested -= StartChatRequested;
            #endregion

            #region contacts

            ContactsModel.NewContactAdded -= OnAddContact;
            ContactsModel.ContactUpdateRequested -= OnUpdateContact;
            ContactsModel.ContactDeleteRequested -= OnDeleteContact;
            ContactsModel.StartChatRequested -= StartChatRequested;
            ContactsModel.MakeCallRequested -= MakeCallRequested;
            ContactModel.GoToContactsRequested -= OnGoToContacts;
            #endregion

            HistoryModel.NewContactAdded -= OnAddContact;

            #region calls

            CallsModel.CallViewDestroyed    -= OnCallViewDestroyed;
            CallsModel.ViewActivated        -= OnViewActivated;
            CallsModel.PropertyChanged      -= OnCallsViewPropertyChanged;
            CallsModel.StartChatRequest     -= StartChatRequested;

            #endregion

            #region dialer

            DialpadModel.MakeCallRequested -= MakeCallRequested;

            #endregion

            #region service-notifications

            ServiceNotificationModel.MakeCallRequested -= MakeCallRequested;

            #endregion

            #region mpk

            MpkModel.MakeCallRequested      -= MakeCallRequested;
            MpkModel.InterceptCallRequested -= InterceptCallRequested;

            #endregion

            #region default-contact
            DefaultContactModel.NavigateCallViewEvent -= OnRestoreCallView;
            #endregion

            #region app
            ServiceManager.Instance.DefaultAccountChanged -= OnAccountChanged;
            #endregion
        }
        #endregion

        public void UpdateNotifications()
        {
     
        }

        /// <summary>
        /// A default-account switch while a message is being composed drops back to the Chat page.
        /// Every other page is left unchanged.
        /// </summary>
        private void OnAccountChanged(object sender, DefaultAccountChangedEventArgs e)
        {
            if (NavigationModel.ActivePage == NavigationType.MessageComposing)
            {
                NavigationModel.ActivePage = NavigationType.Chat;
            }
        }

        /// <summary>
        /// Without a foreground call the event is ignored. Otherwise the call page becomes active
        /// and CallsModel restores its view.
        /// </summary>
        private void OnRestoreCallView(object sender, EventArgs e)
        {
            if (CallsModel.ForegroundCall != null) {
                NavigationModel.ActivePage = NavigationType.ActiveCallView;
                CallsModel.RestoreView();
            }
        }

        /// <summary>
        /// Only a ContactViewModel sender is handled; any other sender is ignored. The editor is
        /// filled from the contact with the new-avatar path and AvatarChanged reset, and the page
        /// switches last, so the editor is populated before AddContact shows it.
        /// </summary>
        private void OnUpdateContact(object sender, Contact e)
        {
            ContactViewModel contactVM = sender as ContactViewModel;
            if (contactVM != null) { 
                ContactModel.IsAddMode = false;
                ContactModel.Contact = e;
                ContactModel.ViewModelID = contactVM.ViewModelID;
                ContactModel.Title = "Update Contact";

                ContactModel.FirstName = e.Firstname;
                ContactModel.LastName = e.Lastname;
                ContactModel.Remote = e.Username;
                ContactModel.AvatarPath = e.Avatar;
                ContactModel.NewAvatarPath = string.Empty;
                ContactModel.AvatarChanged = false;
                bool isDefaultAvatar;
                // LoadContactAvatar returns the image and reports through isDefaultAvatar whether
                // it fell back to a default, which the editor keeps in IsDefaultAvatar.
                ContactModel.Avatar = ImageHelper.LoadContactAvatar(ContactModel.AvatarPath, out isDefaultAvatar);
                ContactModel.IsDefaultAvatar = isDefaultAvatar;
                NavigationModel.ActivePage = NavigationType.AddContact;
            }
        }

        /// <summary>
        /// A null contact is ignored. Otherwise deletion goes straight to the contact service.
        /// </summary>
        private void OnDeleteContact(object sender, Contact contact)
        {
            if (contact != null)
            {
                ServiceManager.Instance.ContactService.DeleteLinphoneContact(contact);
            }
        }

        /// <summary>
        /// The add-contact editor is prefilled with the name and remote address carried by the
        /// event. The avatar fields start empty, and the page switch comes last, after all fields
        /// are set.
        /// </summary>
        private void OnAddContact(object sender, AddContactEventArgs e)
        {
            ContactModel.IsAddMode = true;
            ContactModel.Title = "Add New Contact";
            ContactModel.FirstName = e.FirstName;
            ContactModel.LastName = e.LastName;
            ContactModel.Remote = e.Remote;
            ContactModel.AvatarPath = string.Empty;
            ContactModel.NewAvatarPath = string.Empty;
            bool isDefaultAvatar;
            ContactModel.Avatar = ImageHelper.LoadContactAvatar(ContactModel.AvatarPath, out isDefaultAvatar);
            ContactModel.IsDefaultAvatar = isDefaultAvatar;
            NavigationModel.ActivePage = NavigationType.AddContact;
        }

        private void OnGoToChats(object sender, EventArgs e)
        {
            NavigationModel.ActivePage = NavigationType.Chat;
        }

        private void OnGoToContacts(object sender, EventArgs e)
        {
            NavigationModel.ActivePage = NavigationType.Contacts;
        }

        /// <summary>
        /// Forwards the dial string and Replaces value from the MPK request, together with the
        /// app's default account, to ServiceManager.InterceptCall.
        /// </summary>
        private void InterceptCallRequested(object sender, InterceptCallEventArgs e)
        {
            ServiceManager.Instance.InterceptCall(e.DialString, e.Replaces, App.DefaultAccount);
        }

        /// <summary>
        /// Order of checks: a dial string that matches an active service call is dropped. A blank
        /// string puts LastDialedNumber into the dialpad as a redial prefill and places no call.
        /// Any other string is recorded as the last dialed number and the dialpad is cleared before
        /// dialing.
        /// </summary>
        private void MakeCallRequested(object sender, MakeCallEventArgs e)
        {
            if (CallsModel.HasActiveServiceCall(e.DialString))
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(e.DialString))
            {
                DialpadModel.RemotePartyNumber = HistoryModel.LastDialedNumber;
                return;
            }

            HistoryModel.LastDialedNumber               = e.DialString;
            DialpadModel.RemotePartyNumber              = "";

            Console.WriteLine($"IsBlindTransferOn = {CallsModel.ForegroundCall?.IsBlindTransferOn}");

            // With a foreground call in blind-transfer mode, the number is a transfer target. For
            // example, "1001" goes to TransferCall("1001", default account). In every other case
            // MakeCall starts a new call with the requested video setting.
            if (CallsModel.ForegroundCall != null)
            {
                if (CallsModel.ForegroundCall.IsBlindTransferOn)
                {
                    ServiceManager.Instance.TransferCall(e.DialString, App.DefaultAccount);
                }
                else
                {
                   ServiceManager.Instance.MakeCall(e.DialString, e.IsVideoOn);
                }
            }
            else
            {
                ServiceManager.Instance.MakeCall(e.DialString, e.IsVideoOn);
            }
        }   

        /// <summary>
        /// Chat needs a default account whose SIP registration state is RegistrationOk. Otherwise a
        /// dialog names which condition failed, and nothing else changes.
        /// </summary>
        public void StartChatRequested(object sender, StartChatEventArgs e)
        {
            if ((App.DefaultAccount == null) || (App.DefaultAccount.SipRegistrationState != RegistrationState.RegistrationOk))
            {
                ((MainWindow)Application.Current.MainWindow)?.ShowDialogBox("Start Chat", (App.DefaultAccount == null ? "No default configured account found" : "Account is not registered."), MessageBoxImage.Error);
                return;
            }
            ChatMessagesModel.ReceiverAddress = e.Receiver;
            // The sender is passed only when it is a ChatViewModel; any other sender arrives as
            // null.
            ChatMessagesModel.SetActiveChatContact(sender as ChatViewModel, e.Receiver, e.ContactModel);
            // A chat started from the call view records ActiveCallView as LastPage so navigation
            // can return to the call. Other senders leave LastPage as it was.
            if (sender is CallsViewModel)
            {
                NavigationModel.LastPage = NavigationType.ActiveCallView;
                NavigationModel.ActivePage = NavigationType.MessageComposing;
            }
            else
            {
                NavigationModel.ActivePage = NavigationType.MessageComposing;
            }
        }

        /// <summary>
        /// Only RenderIncomingCall and RenderActiveCall are forwarded. This class's pass-through
        /// properties share those names, so re-raising e.PropertyName refreshes the matching
        /// bindings here.
        /// </summary>
        private void OnCallsViewPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case nameof(RenderIncomingCall):
                case nameof(RenderActiveCall):
                    OnPropertyChanged(e.PropertyName);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// LastPage changes only when the page actually changes, so reactivating the same page
        /// keeps the previous history. For example, with Contacts active and Dialpad requested,
        /// LastPage becomes Contacts, ActivePage becomes Dialpad, and the dial text gets focus.
        /// </summary>
        private void OnViewActivated(object sender, NavigationType page)
        {
            Console.WriteLine($"Initialize View . {page} LAst View = {NavigationModel.ActivePage}");

            if (NavigationModel.ActivePage != page)
            {
                NavigationModel.LastPage = NavigationModel.ActivePage;
            }
            NavigationModel.ActivePage = page;

            if (page  == NavigationType.Dialpad)
            {
                DialpadModel.IsDialTextFocused = true;
            }
        }

        /// <summary>
        /// Acts only while the call page is visible. With zero calls left, both ActivePage and
        /// LastPage become Dialpad. With calls remaining, ActiveCallView is set again.
        /// </summary>
        private void OnCallViewDestroyed(object sender, EventArgs e)
        {
            if (NavigationModel.ActivePage == NavigationType.ActiveCallView)
            {
                if (CallsModel.CallsCount == 0)
                {
                    NavigationModel.ActivePage = NavigationType.Dialpad;
                    NavigationModel.LastPage = NavigationType.Dialpad;
                }
                else
                {
                    NavigationModel.ActivePage = NavigationType.ActiveCallView;
                }
            }
        }
    }
}
