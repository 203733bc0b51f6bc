/*
 * Keeps one observable list of contact rows (SIP, OutLook, phonebook, favorite-number and
 * separator items) and shows it through one sorted, filtered collection view. The view's filter
 * picks rows by the current ContactListType tab and the search text. Handlers attached in
 * SubscribeForEvents take changes from the contacts service and from ServiceManager, and most of
 * them re-post themselves to the dispatcher thread before they add, update or remove rows under a
 * lock on Contacts. Every row view model is handed this class's call and chat events, so actions
 * on a row come out as events of this view model. The _filter*Disabled flags hide one tab's rows
 * while a bulk load runs, and UpdateContactsView refreshes the view and the empty-list
 * notification after a tab change.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.ComponentModel;
using System.Linq;
using com.daldator.eqall.core;
using com.daldator.eqall.core.Enums;
using com.daldator.eqall.windows.Interfaces;
using com.daldator.eqall.windows.Services;
using System.Windows.Data;
using System.Threading;
using com.daldator.eqall.windows.Args;
using com.daldator.eqall.core.Extensions;
using Microsoft.Win32;
using com.daldator.eqall.windows.Model;
using com.daldator.eqall.core.Interfaces;
using com.daldator.eqall.core.Model;
using com.daldator.eqall.core.Events;
using com.daldator.eqall.core.Utilities;
using com.daldator.eqall.windows.CustomControls.Contact;
using System.Windows.Media;

namespace com.daldator.eqall.windows.ViewModel
{
    /// <summary>
    /// SubscribeForEvents and UnsubscribeEvents attach and detach the same eleven handlers. Both
    /// use _contactsService, so they need an instance built through the constructor that takes a
    /// service.
    /// </summary>
    public class ContactsViewModel : ViewModelBase, ISubscribeEvents
    {
        static readonly log4net.ILog LOG = log4net.LogManager.GetLogger(typeof(ContactsViewModel));

        #region Events
        /// <summary>
        /// Raised only by ExecuteAddCommand, with empty AddContactEventArgs.
        /// </summary>
        public event EventHandler<AddContactEventArgs> NewContactAdded;
        /// <summary>
        /// Raised by both AddContact overloads once the base row is in Contacts. Favorite rows
        /// built by AddContact do not raise it.
        /// </summary>
        public event EventHandler<ContactViewModel> ContactViewModelAdded;
        /// <summary>
        /// Raised by ContactChanged after an existing row has taken the edited data.
        /// </summary>
        public event EventHandler<ContactViewModel> ContactViewModelUpdated;
        /// <summary>
        /// Raised by RemoveContactModel just before the row leaves Contacts.
        /// </summary>
        public event EventHandler<ContactViewModel> ContactViewModelDeleted;
        /// <summary>
        /// Inside this class the event name reads the backing delegate, so AddContact hands the
        /// delegate as it stands at that moment. Handlers subscribed after a row is built are not
        /// part of the value that row received. Only non-OutLook contact rows get this and
        /// ContactDeleteRequested.
        /// </summary>
        public event EventHandler<com.daldator.eqall.core.Model.Contact> ContactUpdateRequested;
        public event EventHandler<com.daldator.eqall.core.Model.Contact> ContactDeleteRequested;
        /// <summary>
        /// Passed, as its current delegate value, to every row and every phone number view model
        /// built here, together with MakeCallRequested.
        /// </summary>
        public event EventHandler<StartChatEventArgs> StartChatRequested;
        public event EventHandler<MakeCallEventArgs> MakeCallRequested;
        public event EventHandler<DefaultNumberChangedEventArgs> DefaultNumberChanged;
        #endregion

        #region Attributes
        /// <summary>
        /// The default view over Contacts. Its filter and its DisplayText sort are set once, in the
        /// parameterless constructor.
        /// </summary>
        private ICollectionView _contactsListView;
        private IContactsService _contactsService;

        /// <summary>
        /// Created lazily by the Contacts getter. All adds, removes and scans lock on this
        /// collection object.
        /// </summary>
        private ObservableCollection<ContactListItem> _contactsList;
        private ContactViewModel _selectedContact;
        private ContactType _contactListType;
        /// <summary>
        /// The raw search text. The filter lowercases it again on each row it evaluates.
        /// </summary>
        private string _eventSearchCriteria = string.Empty;
        private bool _showLoadingInfo;
        private bool _showNoContactNotification;
        /// <summary>
        /// The last value given to OnLoadOutlookContactsChanged. It feeds the ShowLoadingInfo
        /// getter and picks the OutLook empty-list text.
        /// </summary>
        private bool _outlookLoadEnabled;
        private string _noContactNotification;

        private bool _isSearchFocused;

        /// <summary>
        /// UnitID of the account whose phonebook rows are listed now. OnAccountChanged compares it
        /// with the new account to skip a reload.
        /// </summary>
        private string _currentPhonebookDeviceUid = string.Empty;

        /// <summary>
        /// All three flags start true, so the OutLook, Contact and PhoneBook tabs show no rows
        /// until the matching load handler has run once and cleared its flag.
        /// </summary>
        private bool _filterOutlookDisabled = true;
        private bool _filterSipDisabled = true;
        private bool _filterPhonebookDisabled = true;
        #endregion

        #region Ctor & Event Handlers
        /// <summary>
        /// The view is taken from the Contacts instance of this moment. Replacing Contacts through
        /// its setter later would leave the view bound to the old collection. Loading info and the
        /// empty notification both start on, until a load or UpdateContactsView resets them.
        /// </summary>
        public ContactsViewModel()
        {
            _contactsListView = CollectionViewSource.GetDefaultView(this.Contacts);
            _contactsListView.Filter = FilterContactsList;
            _contactsListView.SortDescriptions.Add(new SortDescription("DisplayText", ListSortDirection.Ascending));
            ShowLoadingInfo = true;
            ShowNoContactNotification = true;
        }

        /// <summary>
        /// Chains to this() first, so the view exists before the ContactListType setter calls
        /// UpdateContactsView, which refreshes the view and reads IsEmpty.
        /// </summary>
        public ContactsViewModel(IContactsService contactService)
            : this()
        {
            _contactsService = contactService;
            ContactListType = ContactType.Contact; // Contact by Default
        }

        private void ContactsLoadCompleted(object sender, EventArgs e)
        {
            // When raised off the dispatcher thread, the handler queues a call to itself with
            // BeginInvoke and returns, so the list and the view are changed only on the dispatcher
            // thread. The same pattern recurs in the other handlers that start this way.
            if (ServiceManager.Instance.Dispatcher.Thread != Thread.CurrentThread)
            {
                ServiceManager.Instance.Dispatcher.BeginInvoke(new Action(() =>
                {
                    ContactsLoadCompleted(sender, e);
                }));
                return;
            }

            // Runs before LoadContacts, which copies each phone number's IsFavorite into the new
            // rows and builds favorite rows from it.
            _contactsService.LoadFavoriteOptions(_contactsService.Contacts, false);
            // While this is true, FilterContactsList rejects every row on the Contact tab. Rows
            // added during the load are hidden until the view is refreshed below.
            _filterSipDisabled = true;
            LoadContacts(ContactType.Contact);
            _filterSipDisabled = false;
            // Refreshing after the flag is cleared is what lets the new rows through the filter on
            // the Contact tab.
            ContactsListView?.Refresh();
            // Raises a change for the Contacts property itself, in addition to the per-item
            // collection notifications.
            OnPropertyChanged("Contacts");
        }

        private void OutlookContactsLoadCompleted(object sender, EventArgs e)
        {
            if (ServiceManager.Instance.Dispatcher.Thread != Thread.CurrentThread)
            {
                ServiceManager.Instance.Dispatcher.BeginInvoke(new Action(() =>
                {
                    OutlookContactsLoadCompleted(sender, e);
                }));

                return;
            }
            // Favorite and default-number options are loaded only when the service holds at least
            // one OutLook contact.
            if (_contactsService.OutlookContacts.Count > 0)
            {
                _contactsService.LoadFavoriteOptions(_contactsService.OutlookContacts, false);
                _contactsService.LoadDefaultNumberOptions(_contactsService.OutlookContacts, false);
            }
            // Same hide-then-refresh pattern as ContactsLoadCompleted, here for the OutLook tab.
            _filterOutlookDisabled = true;
            LoadContacts(ContactType.OutLook);
            _filterOutlookDisabled = false;
            ContactsListView?.Refresh();

            // The loading indicator is cleared only here, once the OutLook rows are in the list.
            ShowLoadingInfo = false;
            OnPropertyChanged("Contacts");
        }

        private void ContactFavoriteNumberUpdated(object sender, ContactFavoriteEventArgs e)
        {
            if (ServiceManager.Instance.Dispatcher.Thread != Thread.CurrentThread)
            {
                ServiceManager.Instance.Dispatcher.BeginInvoke(new Action(() =>
                {
                    ContactFavoriteNumberUpdated(sender, e);
                }));

                return;
            }

            // favoriteRow is the favorite row for this exact phone, contactRow the contact's base,
            // non-favorite row.
            var favoriteRow = FindFavoriteNumber(e.ContactID, e.Phone);
            var contactRow = FindNonFavoriteContact(e.ContactID);

            if (e.IsFavorite)
            {
                // A row is added only if this phone has no favorite row yet and the contact's base
                // row exists. A repeated event for the same phone adds nothing, and an unknown
                // contact is ignored.
                if (favoriteRow == null && contactRow != null)
                {
                    // Every number of the base row equal to the phone is flagged, so its star
                    // shows on the base row too.
                    foreach (var pnum in contactRow.Model.Numbers)
                    {
                        if (pnum.PhoneNumber == e.Phone)
                        {
                            pnum.IsFavoriteNumber = true;
                        }
                    }
                    // The contact as a whole counts as favorite only when it has exactly one
                    // number and that number is favorite.
                    if (contactRow.Model.Numbers.Count == 1 && contactRow.Model.Numbers[0].IsFavoriteNumber)
                    {
                        contactRow.Model.IsFavorite = true;
                    }

                    // The favorite row gets its own view model, built from the SIP/OutLook contact
                    // or else from the phonebook item with the current default account.
                    var contact = contactRow.Contact != null ? new ContactViewModel(contactRow.Contact) : new ContactViewModel(contactRow.PhoneBookContact, App.DefaultAccount);
                    contact.IsFavorite = true;

                    // Example: ContactUI "Ann Lee" and phone "200" give "Ann Lee (200)". The same
                    // phone becomes the row's DefaultNumber.
                    contact.ContactUI = contact.ContactUI + " (" + e.Phone + ")";
                    contact.DefaultNumber = e.Phone;

                    if (contactRow.PhoneBookContact != null)
                    {
                        // A phonebook favorite takes a new brush with the base row's avatar color,
                        // so both rows show the same color.
                        contact.AvatarBrushColor = new SolidColorBrush(contactRow.Model.AvatarBrushColor.Color);
                    }

                    contact.AddMakeCallMethod(MakeCallRequested);
                    contact.AddStartChatMethod(StartChatRequested);

                    // FavoriteNumber is set on the new item; FindFavoriteNumber and the filter use
                    // it to tell favorite rows from base rows.
                    lock (Contacts)
                    {
                        Contacts.Add(new FavoriteContactItem(contact) { FavoriteNumber = e.Phone });
                    }
                }
            }
            else
            {
                // Contact is deleted from favorites
                if (favoriteRow != null)
                {
                    // The favorite row of this very phone goes, with its own call and chat handlers.
                    favoriteRow.Model?.RemoveMakeCallMethod(MakeCallRequested);
                    favoriteRow.Model?.RemoveStartChatMethod(StartChatRequested);
                    lock (Contacts)
                    {
                        Contacts.Remove(favoriteRow);
                    }
                }

                // The base row loses the favorite flag on that phone. The contact-level flag is
                // cleared whatever its other numbers hold.
                if (contactRow != null)
                {
                    foreach (var pnum in contactRow.Model.Numbers)
                    {
                        if (pnum.PhoneNumber == e.Phone)
                        {
                            pnum.IsFavoriteNumber = false;
                        }
                    }
                    if (contactRow.Model.IsFavorite)
                    {
                        contactRow.Model.IsFavorite = false;
                    }
                }
            }

            // Only the Favorites tab shows favorite rows, so other tabs need no refresh.
            if (ContactListType == ContactType.Favorites)
            {
                ContactsListView.Refresh();
            }
        }

        private void ContactDefaultNumberUpdated(object sender, ContactDefaultNumberEventArgs e)
        {
            if (ServiceManager.Instance.Dispatcher.Thread != Thread.CurrentThread)
            {
                ServiceManager.Instance.Dispatcher.BeginInvoke(new Action(() =>
                {
                    ContactDefaultNumberUpdated(sender, e);
                }));

                return;
            }

            Console.WriteLine("Default account changed: " + e.ContactID + " Number: " + e.Phone);
            // FindContact(string) matches OutLook rows by ID and phonebook rows of the default
            // account by first plus last name. Other SIP rows never match here, and then nothing
            // changes.
            var row = FindContact(e.ContactID);
            if (row != null)
            {
                // Update Default
                foreach (var pnum in row.Model.Numbers)
                {
                    if (pnum.PhoneNumber == e.Phone)
                    {
                        // Each number equal to the phone is marked default and runs its
                        // SetDefaultNumberCommand with false. Other numbers of the row are not
                        // touched here.
                        pnum.IsDefault = true;
                        pnum.SetDefaultNumberCommand.Execute(false);
                    }
                }
            }
        }

        private void OnAccountChanged(object sender, DefaultAccountChangedEventArgs e)
        {
            if (ServiceManager.Instance.Dispatcher.Thread != Thread.CurrentThread)
            {
                ServiceManager.Instance.Dispatcher.BeginInvoke(new Action(() =>
                {
                    OnAccountChanged(sender, e);
                }));
                return;
            }

            LOG.Info("OnAccount Changed. Current Phonebook Uid = " + _currentPhonebookDeviceUid);
            // When the new account's UnitID equals the stored phonebook uid, nothing is cleared
            // or reloaded. Otherwise the old account's phonebook rows go, and the uid is reset.
            if (e.OldDefaultAccount != null)
            {
                if (e.NewDefaultAccount != null)
                {
                    if (e.NewDefaultAccount.UnitID == _currentPhonebookDeviceUid)
                    {
                        return;
                    }
                }
                // The old account's phonebook rows are dropped, and the uid is reset, before the
                // new account is looked at.
                ClearPhonebookContacts(e.OldDefaultAccount);
                _currentPhonebookDeviceUid = string.Empty;
            }

            // A null new account leaves the list with no phonebook rows and skips the view update.
            if (e.NewDefaultAccount != null)
            {
                LOG.Info(string.Format("OnAccount Changed. {0}. Total phonebook Items = {1} ",
                    e.NewDefaultAccount.UnitID, e.NewDefaultAccount.PhoneBookItems.Items?.Count));
                if (e.NewDefaultAccount.PhoneBookItems.Items != null)
                {
                    // The uid is stored only when the new account has phonebook items, so a later
                    // switch back to it reloads.
                    _currentPhonebookDeviceUid = e.NewDefaultAccount.UnitID;

                    // Same lock on PhoneBookItems as OnPhonebookRequestCompleted takes while it
                    // iterates the items.
                    lock (e.NewDefaultAccount.PhoneBookItems)
                    {
                        foreach (var item in e.NewDefaultAccount.PhoneBookItems.Items)
                        {
                            AddContact(item, e.NewDefaultAccount);
                        }
                    }
                    // Options are reloaded only after phonebook rows were built from items.
                    _contactsService.LoadFavoriteOptions(null, true);
                    _contactsService.LoadDefaultNumberOptions(null, true);
                }
                OnPropertyChanged("Contacts");
                // Runs even when Items is null, so rows cleared above also leave the view and the
                // empty notification is recomputed.
                UpdateContactsView();
            }
        }

        private void OnPhonebookRequestCompleted(object sender, PhonebookRequestCompletedEventArgs e)
        {
            // Failure is checked before the thread switch, so a failed request is logged on the
            // raising thread and nothing is queued.
            if (!e.IsSuccess)
            {
                LOG.Warn("Phonebook completed with failure.");
                return;
            }

            if (ServiceManager.Instance.Dispatcher.Thread != Thread.CurrentThread)
            {
                ServiceManager.Instance.Dispatcher.BeginInvoke(new Action(() =>
                {
                    OnPhonebookRequestCompleted(sender, e);
                }));
                return;
            }

            // Set before the clear, so the PhoneBook tab hides phonebook rows while they are
            // swapped. Each return path below sets it back to false.
            _filterPhonebookDisabled = true;
            // The reporting account's old rows are removed even when its data is then skipped
            // because it is not the default account.
            ClearPhonebookContacts(e.Account);
            if (App.DefaultAccount == null)
            {
                LOG.Warn("Phonebook retrieved. Unit ID = " + e.Account.UnitID + " Default account is null. Skip processing");
                _filterPhonebookDisabled = false;
                return;
            }
            // Only the default account's phonebook is shown. Data for any other unit is dropped
            // after its old rows are cleared.
            if (App.DefaultAccount.UnitID != e.Account.UnitID)
            {
                LOG.Warn("Phonebook retrieved. Default UnitID " + App.DefaultAccount.UnitID + "  UnitID: " + e.Account.UnitID + ". Skip processing");
                _filterPhonebookDisabled = false;
                return;
            }
            _currentPhonebookDeviceUid = e.Account.UnitID;
            int count = 0;
            lock (e.Account.PhoneBookItems)
            {
                foreach (var item in e.Account.PhoneBookItems.Items)
                {
                    // AddContact returns false for an item with no office, mobile or other number,
                    // and such items are not counted.
                    if (AddContact(item, e.Account))
                    {
                        count++;
                    }
                }
            }
            LOG.Info($"Phonebook retrieved. Added {count} contacts");
            // Example: 5 items, 2 of them without any number, give count 3 and hide the empty-list
            // notification.
            ShowNoContactNotification = count == 0;
            if (count > 0)
            {
                _contactsService.LoadFavoriteOptions(null, true);
                _contactsService.LoadDefaultNumberOptions(null, true);
            }
            _filterPhonebookDisabled = false;
            OnPropertyChanged("Contacts");
        }

        private void ClearPhonebookContacts(Account account)
        {
            lock (Contacts)
            {
                // Remove Old
                bool bRepeat = true;
                // Removing from an ObservableCollection while a foreach runs on it throws
                // InvalidOperationException. So each pass removes one row, breaks out and starts
                // over, and the loop ends after a pass that removes nothing.
                while (bRepeat)
                {
                    bRepeat = false;
                    foreach (var contact in Contacts)
                    {
                        // Only phonebook rows, which carry an Account and a PhoneBookContact, of
                        // the given unit match. SIP and OutLook rows stay.
                        if (contact.Account != null && contact.PhoneBookContact != null)
                        {
                            if (contact.Account.UnitID == account.UnitID)
                            {
                                // The row's view model is unsubscribed before it leaves the list.
                                contact.Model?.UnsubscribeEvents();
                                Contacts.Remove(contact);
                                bRepeat = true;
                                break;
                            }
                        }
                    }
                }
            }
            // Set after every clear, even one that removed nothing; the load that follows may turn
            // it off again.
            ShowNoContactNotification = true;
        }

        /// <summary>
        /// _outlookLoadEnabled is set before ShowLoadingInfo because the getter reads it. The
        /// change notification of ShowLoadingInfo then sees the new value. Rows are removed only
        /// if loading was on before.
        /// </summary>
        private void OnLoadOutlookContactsChanged(object sender, bool bLoad)
        {
            // While a load is requested the empty notification is hidden. On disable it is shown
            // again.
            ShowNoContactNotification = false;
            if (bLoad)
            {
                _contactsService.LoadOutlookContacts(true);
            }
            else
            {
                ShowNoContactNotification = true;
                // RemoveContacts is called only if loading was on before, so two disables in a row
                // remove once.
                if (_outlookLoadEnabled)
                {
                    _contactsService.RemoveContacts(ContactType.OutLook);
                }
            }
            _outlookLoadEnabled = bLoad;
            ShowLoadingInfo = bLoad;
        }

        private void OnContactOnlineStatusChanged(object sender, ContactStatusChangedEventArgs e)
        {
            // Has no dispatcher hop, unlike the other handlers. It scans only phonebook rows of
            // the default account, and each row with a matching favorite number or any matching
            // number takes the new presence status.
            lock (Contacts)
            {
                foreach (var contact in Contacts)
                {
                    if (contact.PhoneBookContact != null)
                    {
                        if (contact.Account.UnitID == App.DefaultAccount?.UnitID)
                        {
                            if (contact.Model.IsFavorite && contact.FavoriteNumber == e.PhoneNumber)
                            {
                                contact.Model.PresenceStatus = e.OnlineStatus;
                            }
                            if (contact.Model.Numbers.Where(number => number.PhoneNumber == e.PhoneNumber).FirstOrDefault() != null)
                            {
                                contact.Model.PresenceStatus = e.OnlineStatus;
                            }
                        }
                    }
                }

            }
        }
        #endregion

        #region Commands
        public ActionCommand TabPanelImportContactsCommand
        {
            get
            {
                // Each read of the property builds a new ActionCommand; import is always enabled.
                return new ActionCommand(ExecuteImportCommand, CanExecuteImport);
            }
        }

        private void ExecuteImportCommand(object obj)
        {
            OpenFileDialog dlg = new OpenFileDialog();
            dlg.CheckFileExists = true;
            dlg.CheckPathExists = true;
            // Only files with the listed extensions are offered, and CheckFileExists makes the
            // dialog reject names of missing files.
            dlg.Filter = "vCard Files (*.VCF, *.vcard)|*.VCF;*vcard";
            dlg.FilterIndex = 0;
            dlg.ShowReadOnly = false;
            var result = dlg.ShowDialog();
            // ShowDialog returns null or false on cancel, and both end the import.
            if (result != true) return;

            // When VCardSupported is set, the contact service imports the whole file and the
            // per-card loop below is skipped.
            if (ServiceManager.Instance.LinphoneService.VCardSupported)
            {
                ServiceManager.Instance.ContactService.ImportVCards(dlg.FileName);
                return;
            }

            vCardReader reader = new vCardReader(dlg.FileName);
            var vCards = reader.vCards;
            foreach (var vCard in vCards)
            {
                // The card's Title, with its SIP prefix trimmed, serves as the user name and as
                // the key of the lookup.
                string userName = vCard.Title.TrimSipPrefix();
                var contact = ServiceManager.Instance.ContactService.FindContact(new ContactID(userName));

                // A card is skipped only when a contact with that ID exists and has the same full
                // name. The same ID with another name is still passed to AddLinphoneContact.
                if (contact != null && contact.Fullname == vCard.FormattedName) continue;

                string shortName;
                string domain;
                int port;
                Tools.ParseSipAddress(userName, out shortName, out domain, out port);
                // && binds tighter than ||, so the full user name is kept when there is no default
                // account or when the parsed domain differs from the account's DefaultDomain; only
                // a matching domain keeps the short name.
                if (App.DefaultAccount != null && App.DefaultAccount.DefaultDomain != domain || App.DefaultAccount == null)
                {
                    shortName = userName;
                }

                // The contact is always added with App.DefaultDomain, whatever domain the card
                // carried.
                ServiceManager.Instance.ContactService.AddLinphoneContact(vCard.FormattedName, shortName, App.DefaultDomain);
            }
        }

        private bool CanExecuteImport(object arg)
        {
            return true;
        }

        public ActionCommand TabPanelExportContactsCommand
        {
            get
            {
                return new ActionCommand(ExecuteExportCommand, CanExecuteExport);
            }
        }

        private void ExecuteExportCommand(object obj)
        {
        }

        /// <summary>
        /// Lowercases the first character of DisplayText. Example: "Bob" gives "b", while "1st
        /// Floor" gives "#", since only a to z keep their letter.
        /// </summary>
        private string GetFirstNameKey(ContactListItem item)
        {
            var firstChar = Char.ToLower(item.DisplayText[0]);
            if (firstChar < 'a' || firstChar > 'z')
            {
                firstChar = '#';
            }
            return firstChar.ToString();
        }

        private bool CanExecuteExport(object arg)
        {
            // Export is enabled as soon as the service holds at least one personal contact.
            return ServiceManager.Instance.ContactService.Contacts.Any((contact) => { return contact.IsPersonal; });
        }

        public ActionCommand AddContactCommand
        {
            get
            {
                return new ActionCommand(ExecuteAddCommand, CanExecuteAdd);
            }
        }

        private void ExecuteAddCommand(object obj)
        {
            NewContactAdded?.Invoke(this, new AddContactEventArgs());
        }

        private bool CanExecuteAdd(object arg)
        {
            return AllowAddContact;
        }
        #endregion

        #region Methods

        /// <summary>
        /// UpdateContactsView raises a change for this property, because it depends on
        /// ContactListType.
        /// </summary>
        public bool AllowAddContact => ContactListType == ContactType.Contact && App.DefaultAccount != null;

        private void ContactChanged(object sender, ContactEventArgs e)
        {
            if (ServiceManager.Instance.Dispatcher.Thread != Thread.CurrentThread)
            {
                ServiceManager.Instance.Dispatcher.BeginInvoke(new Action(() =>
                {
                    ContactChanged(sender, e);
                }));
                return;
            }
            // Adds the contact only if it is not listed yet; a listed one takes the edited name and
            // avatar, and the history follows. The view is refreshed either way.
            var row = FindContact(e.Contact);
            if (row == null)
            {
                // The row is built from the service's own model, found by ID. If the service no
                // longer has the contact, nothing is added.
                var model = _contactsService.FindContact(e.Contact);
                if (model != null)
                {
                    // refreshNow true makes AddContact switch the tab to the contact's type, which
                    // also refreshes the view.
                    AddContact(model, true);
                }
            }
            else
            {
                // The row's view model re-reads its contact, and listeners then get the updated
                // model.
                row.Model.UpdateFromContact();
                ContactViewModelUpdated?.Invoke(this, row.Model);
            }
            ContactsListView?.Refresh();
        }

        private void ContactAdded(object sender, ContactEventArgs e)
        {
            // Non-persistent additions are dropped before any thread switch.
            if (!e.Persistent) return;

            if (ServiceManager.Instance.Dispatcher.Thread != Thread.CurrentThread)
            {
                ServiceManager.Instance.Dispatcher.BeginInvoke(new Action(() =>
                {
                    ContactAdded(sender, e);
                }));
                return;
            }
            var model = _contactsService.FindContact(e.Contact);
            if (model != null)
            {
                // As in ContactChanged, AddContact with refreshNow switches to the matching tab.
                // If a row with that ID already exists, nothing changes.
                AddContact(model, true);
            }
        }

        private void ContactRemoved(object sender, ContactRemovedEventArgs e)
        {
            if (ServiceManager.Instance.Dispatcher.Thread != Thread.CurrentThread)
            {
                ServiceManager.Instance.Dispatcher.BeginInvoke(new Action(() =>
                {
                    ContactRemoved(sender, e);
                }));
                return;
            }

            // The favorite row is removed first, then the base row. Each call removes at most one
            // row.
            var favoriteRemoved = RemoveContactModel(e.contactId, null, true);
            // The base removal is the left operand, so it always runs. The view updates only when
            // the removed kind is the one the current tab shows.
            if (RemoveContactModel(e.contactId, null, false) && ContactListType == ContactType.Contact)
            {
                // Update the List
                UpdateContactsView();
            }
            else if (favoriteRemoved && ContactListType == ContactType.Favorites)
            {
                UpdateContactsView();
            }
        }

        private void LoadContacts(ContactType contactType)
        {
            // Monitor locks are re-entrant, so the lock AddContact takes again on Contacts inside
            // this one does not block.
            lock (Contacts)
            {
                int count = 0;
                // Only the OutLook and Contact types load anything, and Contact needs a default
                // account. For any other case count stays 0 and the empty notification turns on.
                if (contactType == ContactType.OutLook)
                {
                    lock (_contactsService.OutlookContacts)
                    {
                        foreach (var item in _contactsService.OutlookContacts)
                        {
                            // AddContact returns true for a contact that is already listed, so
                            // those count as loaded here too.
                            if (AddContact(item))
                            {
                                count++;
                            }
                        }
                    }
                }
                else if (contactType == ContactType.Contact && App.DefaultAccount != null)
                {
                    lock (_contactsService.Contacts)
                    {
                        foreach (var item in _contactsService.Contacts)
                        {
                            if (AddContact(item))
                            {
                                count++;
                            }
                        }
                    }
                }
                ShowNoContactNotification = count == 0;
            }
        }

        /// <summary>
        /// Returns the first separator whose DisplayText equals the text exactly, or null. It does
        /// not lock Contacts.
        /// </summary>
        private ContactSeparator FindSeparator(string displayText)
        {
            foreach (var item in Contacts)
            {
                if (item.IsSeparator && item.DisplayText == displayText)
                {
                    return item as ContactSeparator;
                }
            }
            return null;
        }

        private bool AddContact(com.daldator.eqall.core.Model.Contact contact, bool refreshNow = false)
        {
            // An already listed contact returns true and nothing is changed or added.
            if (FindContact(contact) != null)
            {
                return true;
            }

            lock (Contacts)
            {
                var item = new ContactViewModel(contact);

                // Each number gets its own view model, with the call and chat events and the
                // favorite flag from the core model.
                foreach (var contactNumber in contact.PhoneNumbers)
                {
                    var number = new PhoneNumberViewModel(contactNumber.Number, contactNumber.NumberKind);
                    number.AddMakeCallMethod(MakeCallRequested);
                    number.AddStartChatMethod(StartChatRequested);
                    number.IsFavoriteNumber = contactNumber.IsFavorite;
                    item.Numbers.Add(number);
                }
                // A contact without numbers is not listed. The number view models built above are
                // dropped with it.
                if (item.Numbers.Count == 0)
                {
                    return false;
                }
                if (item.Numbers.Count == 1 && item.Numbers[0].IsFavoriteNumber)
                {
                    item.IsFavorite = true;
                }

                item.AddMakeCallMethod(MakeCallRequested);
                item.AddStartChatMethod(StartChatRequested);
                // Base rows subscribe their view model to events. RemoveContactModel undoes this
                // for base rows only.
                item.SubscribeForEvents();
                // OutLook rows get no update or delete handlers; all other contacts become SIP
                // rows with both.
                if (contact.IsMsOutlookContact)
                {
                    Contacts.Add(new OutlookContactItem(item));
                }
                else
                {
                    item.AddContactUpdateMethod(ContactUpdateRequested);
                    item.AddContactDeleteMethod(ContactDeleteRequested);
                    Contacts.Add(new SIPContactItem(item));
                }
                ContactViewModelAdded?.Invoke(this, item);
                // One extra favorite row per favorite number. Example: numbers "100" and "200"
                // both favorite give one base row plus two FavoriteContactItems, with
                // FavoriteNumber "100" and "200".
                foreach (var number in item.Numbers)
                {
                    if (number.IsFavoriteNumber)
                    {
                        var favorite = new ContactViewModel(contact)
                        {
                            IsFavorite = true,
                            DefaultNumber = number.PhoneNumber
                        };
                        favorite.AddMakeCallMethod(MakeCallRequested);
                        favorite.AddStartChatMethod(StartChatRequested);
                        Contacts.Add(new FavoriteContactItem(favorite) { FavoriteNumber = number.PhoneNumber });
                    }
                }
            }
            // Switching the tab through ContactListType also runs UpdateContactsView.
            if (refreshNow)
            {
                ContactListType = contact.IsMsOutlookContact ? ContactType.OutLook : ContactType.Contact;
            }
            return true;
        }

        /// <summary>
        /// No lookup for an existing row is made, so callers clear the account's phonebook rows
        /// first. Up to three numbers are built: office as OfficeFax, mobile as Mobile and other as
        /// HomeFax. Blank or whitespace-only fields are skipped.
        /// </summary>
        private bool AddContact(PhonebookItem contact, Account account, bool refreshNow = false)
        {
            lock (Contacts)
            {
                var item = new ContactViewModel(contact, account);

                if (!string.IsNullOrWhiteSpace(contact.OfficeNumber))
                {
                    var number = new PhoneNumberViewModel(contact.OfficeNumber, PhoneType.OfficeFax);
                    number.AddMakeCallMethod(MakeCallRequested);
                    number.AddStartChatMethod(StartChatRequested);
                    item.Numbers.Add(number);
                }
                if (!string.IsNullOrWhiteSpace(contact.MobileNumber))
                {
                    var number = new PhoneNumberViewModel(contact.MobileNumber, PhoneType.Mobile);
                    number.AddMakeCallMethod(MakeCallRequested);
                    number.AddStartChatMethod(StartChatRequested);
                    item.Numbers.Add(number);
                }
                if (!string.IsNullOrWhiteSpace(contact.OtherNumber))
                {
                    var number = new PhoneNumberViewModel(contact.OtherNumber, PhoneType.HomeFax);
                    number.AddMakeCallMethod(MakeCallRequested);
                    number.AddStartChatMethod(StartChatRequested);
                    item.Numbers.Add(number);
                }

                if (item.Numbers.Count == 0)
                {
                    return false;
                }

                if (item.Numbers.Count == 1 && item.Numbers[0].IsFavoriteNumber)
                {
                    item.IsFavorite = true;
                }

                // Phonebook rows get call and chat handlers, but no update or delete handlers and
                // no favorite rows.
                item.AddMakeCallMethod(MakeCallRequested);
                item.AddStartChatMethod(StartChatRequested);
                item.SubscribeForEvents();
                Contacts.Add(new PhonebookContactItem(item));
                ContactViewModelAdded?.Invoke(this, item);
            }
            // Here refreshNow only refreshes the view and leaves the tab as it is.
            if (refreshNow)
            {
                ContactsListView.Refresh();
            }
            return true;
        }

        /// <summary>
        /// A row matches when the ID equals the phonebook item's first plus last name, or when its
        /// Contact compares equal with ==. Only rows without FavoriteNumber are returned; favorite
        /// rows are passed over and the search goes on.
        /// </summary>
        private ContactListItem FindContact(ContactID contact)
        {
            lock (Contacts)
            {
                foreach (var item in Contacts)
                {
                    var customID = item.PhoneBookContact?.FirstName + item.PhoneBookContact?.LastName;
                    if (contact.ID.Equals(customID) || item.Contact == contact)
                    {
                        if (string.IsNullOrEmpty(item.FavoriteNumber))
                            return item;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Matches OutLook rows by Contact.ID, and phonebook rows by concatenated first and last
        /// name, only when they belong to the default account. Favorite rows can match as well, and
        /// the first match in list order wins.
        /// </summary>
        private ContactListItem FindContact(string key)
        {
            lock (Contacts)
            {
                foreach (var item in Contacts)
                {
                    if (item.Contact != null)
                    {
                        if (item.Contact.IsMsOutlookContact && item.Contact.ID.Equals(key))
                        {
                            return item;
                        }
                    }
                    else
                    {
                        var customID = item.PhoneBookContact?.FirstName + item.PhoneBookContact?.LastName;
                        if (key.Equals(customID))
                        {
                            if (item.Account.UnitID == App.DefaultAccount?.UnitID)
                            {
                                return item;
                            }
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Same keys as FindContact(string), with non-OutLook SIP rows matched by LinphoneRefKey,
        /// and only base rows considered. Example: a phonebook item "Ann" "Lee" of the default
        /// account matches key "AnnLee".
        /// </summary>
        private ContactListItem FindNonFavoriteContact(string key)
        {
            lock (Contacts)
            {
                foreach (var item in Contacts)
                {
                    if (string.IsNullOrEmpty(item.FavoriteNumber))
                    {
                        if (item.Contact != null)
                        {
                            if (item.Contact.IsMsOutlookContact)
                            {
                                if (item.Contact.ID.Equals(key))
                                {
                                    return item;
                                }
                            }
                            else
                            {
                                if (item.Contact.LinphoneRefKey.Equals(key))
                                {
                                    return item;
                                }
                            }
                        }
                        else
                        {
                            var customID = item.PhoneBookContact?.FirstName + item.PhoneBookContact?.LastName;
                            if (key.Equals(customID))
                            {
                                if (item.Account.UnitID == App.DefaultAccount?.UnitID)
                                {
                                    return item;
                                }
                            }
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Uses the same key rules as FindNonFavoriteContact, but only on rows whose FavoriteNumber
        /// equals the phone exactly.
        /// </summary>
        private ContactListItem FindFavoriteNumber(string key, string phone)
        {
            lock (Contacts)
            {
                foreach (var item in Contacts)
                {
                    if (item.FavoriteNumber == phone)
                    {
                        if (item.Contact != null)
                        {
                            if (item.Contact.IsMsOutlookContact)
                            {
                                if (item.Contact.ID.Equals(key))
                                {
                                    return item;
                                }
                            }
                            else
                            {
                                if (item.Contact.LinphoneRefKey.Equals(key))
                                {
                                    return item;
                                }
                            }
                        }
                        else
                        {
                            var customID = item.PhoneBookContact?.FirstName + item.PhoneBookContact?.LastName;
                            if (key.Equals(customID))
                            {
                                if (item.Account.UnitID == App.DefaultAccount?.UnitID)
                                {
                                    return item;
                                }
                            }
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Finds the first row whose Contact equals contactID, or whose PhoneBookContact is
        /// phoneBookItem. With isFavorite true only favorite rows count, with false base rows get
        /// their number, update and delete handlers removed and are unsubscribed.
        /// </summary>
        private bool RemoveContactModel(com.daldator.eqall.core.Model.ContactID contactID, PhonebookItem phoneBookItem, bool isFavorite)
        {
            lock (Contacts)
            {
                foreach (var contact in Contacts)
                {
                    bool bFound = false;
                    if (contactID != null && contact.Contact == contactID)
                    {
                        bFound = true;
                    }
                    else if (phoneBookItem != null && contact.PhoneBookContact == phoneBookItem)
                    {
                        bFound = true;
                    }

                    if (bFound)
                    {
                        if (isFavorite && string.IsNullOrEmpty(contact.FavoriteNumber)) continue;

                        if (!isFavorite)
                        {
                            // The empty fallback lets a row without a Model pass through the loop
                            // with no iterations.
                            foreach (var number in contact.Model?.Numbers ?? new ObservableCollection<PhoneNumberViewModel>())
                            {
                                number.RemoveStartChatMethod(StartChatRequested);
                                number.RemoveMakeCallMethod(MakeCallRequested);
                            }
                            contact.Model?.RemoveContactUpdateMethod(ContactUpdateRequested);
                            contact.Model?.RemoveContactDeleteMethod(ContactDeleteRequested);
                        }

                        contact.Model?.RemoveMakeCallMethod(MakeCallRequested);
                        contact.Model?.RemoveStartChatMethod(StartChatRequested);
                        if (!isFavorite)
                        {
                            // Favorite rows built in AddContact never subscribed, so only base
                            // rows unsubscribe.
                            contact.Model?.UnsubscribeEvents();
                        }
                        if (contact.Model != null)
                        {
                            ContactViewModelDeleted?.Invoke(this, contact.Model);
                        }
                        // Returns right after Remove, because continuing the foreach on a changed
                        // collection would throw. So one row at most goes per call.
                        Contacts.Remove(contact);
                        return true;
                    }
                }
            }
            return false;
        }

        private bool FilterContactsList(object item)
        {
            var contact = item as ContactListItem;

            if (contact != null)
            {
                bool isFavorite = !string.IsNullOrEmpty(contact.FavoriteNumber);
                // A row with no Contact, no PhoneBookContact and no FavoriteNumber is treated as a
                // separator. Any such row that is not a ContactSeparator is hidden.
                if (contact.Contact == null && contact.PhoneBookContact == null && !isFavorite)   // Filter out separator
                {
                    ContactSeparator sep = item as ContactSeparator;
                    if (sep != null)
                    {
                        // A separator stays when its text begins with the lowercased search, so an
                        // empty search keeps every separator.
                        string search = EventSearchCriteria.ToLower();
                        if (sep.DisplayText.StartsWith(search))
                        {
                            return true;
                        }
                    }
                    return false;
                }

                // Favorite numbers implicitly mean Contacts
                if (ContactListType == ContactType.Favorites)
                {
                    // Only favorite rows show on this tab. An empty or blank search shows them
                    // all.
                    if (isFavorite)
                    {
                        string search = EventSearchCriteria.ToLower();
                        if (search.NotBlank())
                        {
                            // The favorite number is matched against the search as typed,
                            // lowercased; the name part is compared in lowercase.
                            if (contact.FavoriteNumber.Contains(search))
                            {
                                return true;
                            }

                            if (contact.Model.ContactUI.ToLower().Contains(search))
                            {
                                return true;
                            }
                            return false;
                        }
                        return true;
                    }
                    return false;   //Don't show non favorite
                }

                // Regular Contact Processing...
                // Types : Outlook, Contact, Phonebook
                if (ContactListType == ContactType.Contact)
                {
                    // During the Contact load every row is hidden from this tab, until
                    // ContactsLoadCompleted clears the flag and refreshes.
                    if (_filterSipDisabled)
                    {
                        return false;
                    }
                    // This tab shows base rows of personal contacts only. Favorite and phonebook
                    // rows never appear here.
                    if (contact.Contact == null || isFavorite) return false;
                    string search = EventSearchCriteria.ToLower();
                    if (contact.Contact.IsPersonal && search.NotBlank())
                    {
                        return FilterContact(contact.Model, contact.Contact, search);
                    }
                    return contact.Contact.IsPersonal;
                }
                else if (ContactListType == ContactType.OutLook)
                {
                    // The same loading guard, here for the OutLook tab; only base rows of OutLook
                    // contacts pass.
                    if (_filterOutlookDisabled)
                    {
                        return false;
                    }
                    if (contact.Contact == null || isFavorite) return false;
                    string search = EventSearchCriteria.ToLower();
                    if (contact.Contact.IsMsOutlookContact && search.NotBlank())
                    {
                        return FilterContact(contact.Model, contact.Contact, search);
                    }
                    return contact.Contact.IsMsOutlookContact;
                }
                else if (ContactListType == ContactType.PhoneBook)
                {
                    // PhoneBook tab: base phonebook rows, filtered by their own fields.
                    if (_filterPhonebookDisabled)
                    {
                        return false;
                    }
                    if (contact.PhoneBookContact == null || isFavorite) return false;
                    string search = EventSearchCriteria.ToLower();
                    if (contact.PhoneBookContact != null && search.NotBlank())
                    {
                        return FilterContact(contact.Model, contact.PhoneBookContact, search);
                    }
                    return contact.PhoneBookContact != null;
                }
            }
            // Objects that are not ContactListItem, and tab values without a branch, are hidden.
            return false;
        }

        /// <summary>
        /// Tries the view model's ContactUI first, else first and last name. A miss there falls
        /// through, to the numbers for OutLook contacts or to Username for the rest. Example:
        /// filter "ann" matches ContactUI "Ann Lee".
        /// </summary>
        private bool FilterContact(ContactViewModel model, com.daldator.eqall.core.Model.Contact contact, string filter)
        {
            if (model != null)
            {
                if (model.ContactUI.ToLower().Contains(filter))
                {
                    return true;
                }
            }
            else
            {
                if (contact.Firstname != null && contact.Firstname.ToLower().Contains(filter))
                {
                    return true;
                }
                if (contact.Lastname != null && contact.Lastname.ToLower().Contains(filter))
                {
                    return true;
                }
            }

            // OutLook contacts are searched by their phone numbers, and every other contact by
            // Username only.
            if (contact.IsMsOutlookContact)
            {
                foreach (var number in contact.PhoneNumbers)
                {
                    if (number.Number.Contains(filter))
                    {
                        return true;
                    }
                }
                return false;
            }
            return contact.Username.Contains(filter);
        }

        /// <summary>
        /// The model argument is not read. Name and number fields are checked in turn, each
        /// lowercased, and null fields are skipped.
        /// </summary>
        private bool FilterContact(ContactViewModel model, PhonebookItem contact, string filter)
        {
            if (contact == null)
            {
                return false;
            }
            if (contact.FirstName != null && contact.FirstName.ToLower().Contains(filter))
            {
                return true;
            }
            if (contact.LastName != null && contact.LastName.ToLower().Contains(filter))
            {
                return true;
            }
            if (contact.OfficeNumber != null && contact.OfficeNumber.ToLower().Contains(filter))
            {
                return true;
            }
            if (contact.MobileNumber != null && contact.MobileNumber.ToLower().Contains(filter))
            {
                return true;
            }
            if (contact.OtherNumber != null && contact.OtherNumber.ToLower().Contains(filter))
            {
                return true;
            }
            return false;
        }
        #endregion

        #region Properties
        public ICollectionView ContactsListView
        {
            get
            {
                return _contactsListView;
            }
            private set
            {
                if (value != _contactsListView)
                {
                    _contactsListView = value;
                    this.OnPropertyChanged("ContactsListView");
                }
            }
        }

        /// <summary>
        /// The getter creates the collection on first use. The setter replaces it without a change
        /// notification and without touching ContactsListView.
        /// </summary>
        public ObservableCollection<ContactListItem> Contacts
        {
            get
            {
                if (_contactsList == null)
                {
                    _contactsList = new ObservableCollection<ContactListItem>();
                }
                return _contactsList;
            }
            set
            {
                _contactsList = value;
            }
        }

        /// <summary>
        /// Each set refreshes the view at once, so typing re-filters on every change. No
        /// PropertyChanged is raised and the empty notification is not recomputed.
        /// </summary>
        public string EventSearchCriteria
        {
            get
            {
                return _eventSearchCriteria;
            }
            set
            {
                _eventSearchCriteria = value;
                ContactsListView.Refresh();
            }
        }

        /// <summary>
        /// Raises a change on every set, even when the value is unchanged.
        /// </summary>
        public ContactViewModel SelectedContact
        {
            get
            {
                return _selectedContact;
            }
            set
            {
                _selectedContact = value;
                OnPropertyChanged("SelectedContact");
            }
        }

        public string NoContactNotification
        {
            get
            {
                return _noContactNotification;
            }
            set
            {
                _noContactNotification = value;
                OnPropertyChanged("NoContactNotification");
            }
        }

        public bool ShowNoContactNotification
        {
            get
            {
                return _showNoContactNotification;
            }
            set
            {
                _showNoContactNotification = value;
                OnPropertyChanged("ShowNoContactNotification");
            }
        }

        /// <summary>
        /// True only while loading is flagged, OutLook loading is enabled and the OutLook tab is
        /// shown. Example: loading on the Contact tab reads false.
        /// </summary>
        public bool ShowLoadingInfo
        {
            get
            {
                return _showLoadingInfo && _outlookLoadEnabled && ContactListType == ContactType.OutLook;
            }
            set
            {
                _showLoadingInfo = value;
                OnPropertyChanged("ShowLoadingInfo");
            }
        }

        /// <summary>
        /// Every set, even to the same tab, runs UpdateContactsView, which refreshes the filter and
        /// the notification.
        /// </summary>
        public ContactType ContactListType
        {
            get
            {
                return _contactListType;
            }
            set
            {
                _contactListType = value;
                OnPropertyChanged("ContactListType");
                UpdateContactsView();
            }
        }

        /// <summary>
        /// Setting the same value first publishes false and then the value again, so bindings see a
        /// change each time. Example: true over true shows false, then true.
        /// </summary>
        public bool IsSearchTextFocused
        {
            get
            {
                return _isSearchFocused;
            }
            set
            {
                if (_isSearchFocused == value)
                {
                    _isSearchFocused = false;
                    OnPropertyChanged("IsSearchTextFocused");
                }

                _isSearchFocused = value;
                OnPropertyChanged("IsSearchTextFocused");
            }
        }

        #endregion

        private void UpdateContactsView()
        {
            // The refresh must come before IsEmpty is read below, or the empty check would use the
            // filter result of the previous tab.
            ContactsListView.Refresh();

            switch (ContactListType)
            {
                case ContactType.OutLook:
                    // On the OutLook tab the text depends on whether loading is enabled.
                    NoContactNotification = _outlookLoadEnabled ? "No MS Outlook contacts found" : "MS Outlook contacts loading is disabled";
                    break;
                case ContactType.Contact:
                    NoContactNotification = "No Personal contacts found";
                    break;
                case ContactType.PhoneBook:
                    NoContactNotification = "No Phone Book contacts found";
                    break;
                case ContactType.Favorites:
                    NoContactNotification = "No Favorite numbers found";
                    break;
                default:
                    break;
            }

            // IsEmpty counts only rows that pass the filter, so separators alone keep the
            // notification hidden.
            ShowNoContactNotification = ContactsListView.IsEmpty;

            // Each view update asks for focus on the search box, through the toggle in
            // IsSearchTextFocused.
            IsSearchTextFocused = true;
            // ShowLoadingInfo and AllowAddContact both depend on the tab, so their bindings are
            // told to read them again.
            OnPropertyChanged("ContactsListView");
            OnPropertyChanged("ShowLoadingInfo");
            OnPropertyChanged("AllowAddContact");
        }

        /// <summary>
        /// Returns the model of the first base row, not a separator or favorite row, holding a
        /// number exactly equal to the given text; otherwise null.
        /// </summary>
        public ContactViewModel GetContact(string username)
        {
            lock (Contacts)
            {
                foreach (var item in Contacts)
                {
                    if (!item.IsSeparator)
                    {
                        if (string.IsNullOrEmpty(item.FavoriteNumber))
                        {
                            if (item.Model.Numbers.Where(n => n.PhoneNumber == username).FirstOrDefault() != null)
                            {
                                return item.Model;
                            }
                        }
                    }
                }
            }
            return null;
        }

        #region ISubscribeEvents Implementation
        /// <summary>
        /// Both services' events are attached here. Call it once per instance, after construction
        /// with a service.
        /// </summary>
        public void SubscribeForEvents()
        {
            _contactsService.ContactAdded += ContactAdded;
            _contactsService.ContactRemoved += ContactRemoved;
            _contactsService.ContactChanged += ContactChanged;
            _contactsService.LinphoneContactsLoadCompleted += ContactsLoadCompleted;
            _contactsService.OutlookContactsLoadCompleted += OutlookContactsLoadCompleted;
            _contactsService.FavoriteOptionUpdated += ContactFavoriteNumberUpdated;
            _contactsService.DefaultNumbersOptionUpdated += ContactDefaultNumberUpdated;
            ServiceManager.Instance.PhonebookRequestCompleted += OnPhonebookRequestCompleted;
            ServiceManager.Instance.DefaultAccountChanged += OnAccountChanged;
            ServiceManager.Instance.LoadOutlookContactsChanged += OnLoadOutlookContactsChanged;
            ServiceManager.Instance.OnContactOnlineStatusChanged += OnContactOnlineStatusChanged;
        }

        /// <summary>
        /// Detaches exactly the handlers SubscribeForEvents attached.
        /// </summary>
        public void UnsubscribeEvents()
        {
            _contactsService.ContactAdded -= ContactAdded;
            _contactsService.ContactRemoved -= ContactRemoved;
            _contactsService.ContactChanged -= ContactChanged;
            _contactsService.LinphoneContactsLoadCompleted -= ContactsLoadCompleted;
            _contactsService.OutlookContactsLoadCompleted -= OutlookContactsLoadCompleted;
            _contactsService.FavoriteOptionUpdated -= ContactFavoriteNumberUpdated;
            _contactsService.DefaultNumbersOptionUpdated -= ContactDefaultNumberUpdated;
            ServiceManager.Instance.PhonebookRequestCompleted -= OnPhonebookRequestCompleted;
            ServiceManager.Instance.DefaultAccountChanged -= OnAccountChanged;
            ServiceManager.Instance.LoadOutlookContactsChanged -= OnLoadOutlookContactsChanged;
            ServiceManager.Instance.OnContactOnlineStatusChanged -= OnContactOnlineStatusChanged;
        }
        #endregion

        /// <summary>
        /// Public entry that reruns UpdateContactsView: refresh, notification text and focus
        /// request.
        /// </summary>
        public void UpdateNotifications()
        {
            UpdateContactsView();
        }
    }
}
