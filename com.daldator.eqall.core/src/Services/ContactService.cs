/*
 * Keeps three sets of data: personal contacts stored in an XML file, a copy of the Outlook
 * contacts folder that is read anew on each load, and per-contact favourite and default-number
 * options stored in a second XML file. Start must run first, since it loads the options and the
 * contacts file before raising the start and load events. Adding, editing and deleting a contact
 * rewrites the contacts file under the Contacts lock and then raises a contact event. Option
 * changes rewrite the options file under the _favorites lock, which also guards _defaultNumbers.
 * Options are stored under Key, which is either an Outlook entry ID or a personal contact's
 * LinphoneRefKey, so a personal contact keeps its options when its number changes.
 */
using com.daldator.eqall.core.Enums;
using com.daldator.eqall.core.Events;
using com.daldator.eqall.core.Extensions;
using com.daldator.eqall.core.Interfaces;
using com.daldator.eqall.core.Model;
using com.daldator.eqall.core.Model.Configuration;
using com.daldator.eqall.core.Utilities;
using log4net;
using Microsoft.Office.Interop.Outlook;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace com.daldator.eqall.core.Services
{
    /// <summary>
    /// Personal contacts (kept in Contacts.xml under the storage path), the contacts of the
    /// Outlook contacts folder, and the favourite and default numbers chosen for any contact
    /// (kept in ContactOptions.xml). A personal contact's ID is its address "user@domain".
    /// </summary>
    public class ContactService : IContactsService
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(ContactService));
        private const string ContactsFile = "Contacts.xml";
        private const string OptionsFile = "ContactOptions.xml";

        /// <summary>
        /// Supplies the storage and picture paths, the account service and the configuration
        /// service.
        /// </summary>
        private readonly ServiceManagerBase _manager;
        // (contact key, phone) pairs marked favourite, and the default phone per contact key.
        private readonly List<KeyValuePair<string, string>> _favorites = new List<KeyValuePair<string, string>>();
        private readonly Dictionary<string, string> _defaultNumbers = new Dictionary<string, string>();
        /// <summary>
        /// Makes sure a Start that follows Stop does not hook AccountService.ServiceStarted a
        /// second time, which would raise LinphoneContactsLoadCompleted once more on each account
        /// start.
        /// </summary>
        private bool _accountsHooked;

        public event EventHandler ServiceStarted;
        public event EventHandler ServiceStopped;
        public event EventHandler<ContactEventArgs> ContactAdded;
        public event EventHandler<ContactEventArgs> ContactChanged;
        public event EventHandler<ContactRemovedEventArgs> ContactRemoved;
        public event EventHandler LinphoneContactsLoadCompleted;
        public event EventHandler OutlookContactsLoadCompleted;
        public event EventHandler<ContactFavoriteEventArgs> FavoriteOptionUpdated;
        public event EventHandler<ContactDefaultNumberEventArgs> DefaultNumbersOptionUpdated;

        public ContactService(ServiceManagerBase manager)
        {
            _manager = manager;
        }

        /// <summary>
        /// Personal contacts. Code in this class that changes the collection locks on the
        /// collection itself.
        /// </summary>
        public ObservableCollection<Contact> Contacts { get; } = new ObservableCollection<Contact>();

        public ObservableCollection<Contact> OutlookContacts { get; } = new ObservableCollection<Contact>();

        /// <summary>
        /// Starts as true. Only Start and Stop change it, and nothing else in this class reads it.
        /// </summary>
        public bool IsStopped { get; private set; } = true;

        /// <summary>
        /// Loads the stored contacts and announces them. Personal contacts are listed only with a
        /// default line, so they are announced again once the lines are loaded.
        /// </summary>
        public bool Start()
        {
            IsStopped = false;
            // Both loads replace the in-memory data rather than appending to it, so a second Start
            // reloads from disk.
            LoadOptions();
            LoadContacts();
            if (!_accountsHooked)
            {
                _accountsHooked = true;
                // Re-raises the load event each time the account service starts, so listeners list
                // the personal contacts again once accounts exist.
                _manager.AccountService.ServiceStarted += (s, e) => LinphoneContactsLoadCompleted?.Invoke(this, EventArgs.Empty);
            }
            ServiceStarted?.Invoke(this, EventArgs.Empty);
            // Also raised at once, for listeners whose account service started before this hook
            // was added.
            LinphoneContactsLoadCompleted?.Invoke(this, EventArgs.Empty);
            return true;
        }

        public bool Stop()
        {
            // Only sets the flag and notifies; the lists and options stay in memory.
            IsStopped = true;
            ServiceStopped?.Invoke(this, EventArgs.Empty);
            return true;
        }

        public void AddLinphoneContact(string displayName, string username, string domain)
        {
            if (string.IsNullOrWhiteSpace(username))
            {
                LOG.Warn("A contact without a number is not added");
                return;
            }
            var contact = new Contact(new ContactID(Address(username, domain)))
            {
                IsPersonal = true,
                LinphoneRefKey = Guid.NewGuid().ToString("N")
            };
            Fill(contact, displayName, username);
            // No check for an existing address is made, so adding the same number twice gives two
            // contacts with different keys. The list and the file are updated under one lock so
            // they match.
            lock (Contacts)
            {
                Contacts.Add(contact);
                SaveContacts();
            }
            ContactAdded?.Invoke(this, new ContactEventArgs(contact, true));
        }

        public void EditLinphoneContact(Contact contact, string displayName, string username, string domain)
        {
            // The lookup is by LinphoneRefKey, so the caller may pass any object carrying the key.
            // An unknown contact or a blank username changes nothing and raises no event.
            var stored = Personal(contact);
            if (stored == null || string.IsNullOrWhiteSpace(username))
                return;
            lock (Contacts)
            {
                // A stored picture is named after the number, so it takes the new number's name.
                string avatar = _manager.BuildContactsCachePath(username.Trim() + Path.GetExtension(stored.Avatar));
                // The move only happens when the old picture exists and no picture is stored yet
                // under the new name, so an existing picture for the new number is not
                // overwritten.
                if (File.Exists(stored.Avatar) && !File.Exists(avatar))
                    File.Move(stored.Avatar, avatar);
                // Only the ID changes; LinphoneRefKey stays the same, so the stored favourites and
                // default number still apply.
                stored.ID = Address(username, domain);
                Fill(stored, displayName, username);
                SaveContacts();
            }
            ContactChanged?.Invoke(this, new ContactEventArgs(stored, true));
        }

        public void DeleteLinphoneContact(Contact contact)
        {
            var stored = Personal(contact);
            if (stored == null)
                return;
            lock (Contacts)
            {
                // The two locks are taken one after the other and never nested. Options are
                // removed by key, so Outlook options are untouched.
                Contacts.Remove(stored);
                SaveContacts();
            }
            lock (_favorites)
            {
                _favorites.RemoveAll(f => f.Key == stored.LinphoneRefKey);
                _defaultNumbers.Remove(stored.LinphoneRefKey);
                SaveOptions();
            }
            ContactRemoved?.Invoke(this, new ContactRemovedEventArgs(stored));
        }

        public Contact FindContact(ContactID id)
        {
            // A null id, or an id whose ID is null, gives null. Personal contacts are searched
            // first, so a personal contact wins over an Outlook contact with the same ID.
            if (id?.ID == null)
                return null;
            lock (Contacts)
            {
                var contact = Contacts.FirstOrDefault(c => c.ID == id.ID);
                if (contact != null)
                    return contact;
            }
            lock (OutlookContacts)
            {
                return OutlookContacts.FirstOrDefault(c => c.ID == id.ID);
            }
        }

        /// <summary>
        /// The personal contact with this address, given as "user" or "user@domain".
        /// </summary>
        public Contact FindPersonalContact(string remote)
        {
            if (string.IsNullOrWhiteSpace(remote))
                return null;
            lock (Contacts)
            {
                return Contacts.FirstOrDefault(c => c.Username == remote || c.ID == remote);
            }
        }

        public void ImportVCards(string fileName)
        {
            // Null when no default account is configured, in which case Address keeps the bare
            // username.
            var domain = DefaultAccount()?.DefaultDomain;
            foreach (var card in new vCardReader(fileName).vCards)
            {
                // The card's Title, passed through TrimSipPrefix, is taken as the number; cards
                // without one are skipped.
                string username = card.Title?.TrimSipPrefix();
                if (string.IsNullOrWhiteSpace(username))
                    continue;
                var existing = FindContact(new ContactID(Address(username, domain)));
                if (existing != null && existing.Fullname == card.FormattedName)
                    continue;
                AddLinphoneContact(card.FormattedName, username, domain);
            }
        }

        /// <summary>
        /// Reads the Outlook contacts folder on a worker thread, then raises
        /// OutlookContactsLoadCompleted. The folder is always read anew; without Outlook the list
        /// stays empty.
        /// </summary>
        public void LoadOutlookContacts(bool reload)
        {
            // Returns at once, so callers must wait for OutlookContactsLoadCompleted before
            // reading the list.
            Task.Run(() =>
            {
                var loaded = new List<Contact>();
                try
                {
                    // Any failure while creating the Outlook application or reading the folder is
                    // logged. The contacts read before the failure are still kept.
                    _Application outlook = new Application();
                    var folder = outlook.GetNamespace("MAPI").GetDefaultFolder(OlDefaultFolders.olFolderContacts);
                    foreach (var item in folder.Items)
                    {
                        var outlookContact = item as ContactItem;
                        if (outlookContact == null)
                            continue;
                        // The Outlook EntryID is both the contact's ID and, because
                        // IsMsOutlookContact is set, its option key.
                        var contact = new Contact(new ContactID(outlookContact.EntryID))
                        {
                            Firstname = outlookContact.FirstName,
                            Lastname = outlookContact.LastName,
                            Username = outlookContact.FullName,
                            IsMsOutlookContact = true
                        };
                        // Only non-blank numbers are added, in business, mobile, home order.
                        AddNumber(contact, outlookContact.BusinessTelephoneNumber, PhoneType.Business);
                        AddNumber(contact, outlookContact.MobileTelephoneNumber, PhoneType.Mobile);
                        AddNumber(contact, outlookContact.HomeTelephoneNumber, PhoneType.Home);
                        loaded.Add(contact);
                    }
                }
                catch (System.Exception ex)
                {
                    LOG.Error("Failed to read the Outlook contacts: " + ex.Message);
                }
                lock (OutlookContacts)
                {
                    // The list is replaced in one locked step. The event follows after the lock is
                    // released and is raised on the worker thread.
                    OutlookContacts.Clear();
                    loaded.ForEach(OutlookContacts.Add);
                }
                LOG.Info($"{loaded.Count} Outlook contact(s) loaded");
                OutlookContactsLoadCompleted?.Invoke(this, EventArgs.Empty);
            });
        }

        /// <summary>
        /// OutLook drops the Outlook contacts from the list. Contact and LOCAL_ACCOUNT delete the
        /// personal contacts with their stored favourite and default numbers.
        /// </summary>
        public void RemoveContacts(ContactType type)
        {
            List<Contact> removed;
            if (type == ContactType.OutLook)
            {
                lock (OutlookContacts)
                {
                    // Outlook options are left in the file, so they apply again after the next
                    // load.
                    removed = OutlookContacts.ToList();
                    OutlookContacts.Clear();
                }
            }
            else if (type == ContactType.Contact || type == ContactType.LOCAL_ACCOUNT)
            {
                lock (Contacts)
                {
                    removed = Contacts.ToList();
                    // Saves an empty contacts file. Then every favourite and default number keyed
                    // by a removed contact's LinphoneRefKey is purged.
                    Contacts.Clear();
                    SaveContacts();
                }
                lock (_favorites)
                {
                    _favorites.RemoveAll(f => removed.Any(c => c.LinphoneRefKey == f.Key));
                    removed.ForEach(c => _defaultNumbers.Remove(c.LinphoneRefKey));
                    SaveOptions();
                }
            }
            else
            {
                // Any other type removes nothing and raises no events.
                return;
            }
            // One ContactRemoved event is raised per contact, after the locks are released.
            foreach (var contact in removed)
            {
                ContactRemoved?.Invoke(this, new ContactRemovedEventArgs(contact));
            }
        }

        /// <summary>
        /// Marks the stored favourite numbers on the given contacts. For the phone book (contacts
        /// null, phonebook true) the stored favourites that belong to no personal or Outlook
        /// contact are raised as FavoriteOptionUpdated, on a worker thread.
        /// </summary>
        public void LoadFavoriteOptions(IEnumerable<Contact> contacts, bool phonebook)
        {
            List<KeyValuePair<string, string>> favorites;
            lock (_favorites)
            {
                // The snapshot means the lock is not held while flags are set or events are
                // raised.
                favorites = _favorites.ToList();
            }
            if (contacts != null)
            {
                foreach (var contact in contacts.ToList())
                {
                    foreach (var number in contact.PhoneNumbers)
                    {
                        // KeyValuePair equality compares both parts, so a number is flagged only
                        // when the contact key and the exact number text both match, and every
                        // other number is cleared.
                        number.IsFavorite = favorites.Contains(new KeyValuePair<string, string>(Key(contact), number.Number));
                    }
                }
            }
            if (phonebook)
            {
                // These favourites have no contact object to flag, so they reach listeners only as
                // events, each with isFavorite true.
                var options = favorites.Where(f => !IsContactKey(f.Key)).ToList();
                Task.Run(() => options.ForEach(f => FavoriteOptionUpdated?.Invoke(this,
                    new ContactFavoriteEventArgs(f.Key, f.Value, true))));
            }
        }

        /// <summary>
        /// Raises DefaultNumbersOptionUpdated for the stored default numbers of the given contacts
        /// (or of the phone book), on a worker thread, so listeners see them after their rows.
        /// </summary>
        public void LoadDefaultNumberOptions(IEnumerable<Contact> contacts, bool phonebook)
        {
            List<KeyValuePair<string, string>> options;
            lock (_favorites)
            {
                options = _defaultNumbers.ToList();
            }
            // With null contacts the key list is empty, so only the phone book filter can match;
            // with phonebook also false, no event is raised.
            var keys = contacts?.Select(Key).ToList() ?? new List<string>();
            // With keys ["k1"] and phonebook true, the options ("k1","1001") and ("x","2002") both
            // pass when "x" is no loaded contact's key.
            options = options.Where(o => keys.Contains(o.Key) || (phonebook && !IsContactKey(o.Key))).ToList();
            Task.Run(() => options.ForEach(o => DefaultNumbersOptionUpdated?.Invoke(this,
                new ContactDefaultNumberEventArgs(o.Key, o.Value))));
        }

        public void UpdateFavoriteOption(string contactId, string phone, bool isFavorite)
        {
            var option = new KeyValuePair<string, string>(contactId, phone);
            lock (_favorites)
            {
                // Removing before adding keeps at most one copy of the pair. With isFavorite false
                // the pair is only removed.
                _favorites.Remove(option);
                if (isFavorite)
                    _favorites.Add(option);
                SaveOptions();
            }
            // Every loaded contact whose key matches is updated, personal and Outlook alike.
            foreach (var contact in Contacts.ToList().Concat(OutlookContacts.ToList()).Where(c => Key(c) == contactId))
            {
                contact.PhoneNumbers.Where(n => n.Number == phone).ToList().ForEach(n => n.IsFavorite = isFavorite);
            }
            FavoriteOptionUpdated?.Invoke(this, new ContactFavoriteEventArgs(contactId, phone, isFavorite));
        }

        public void UpdateDefaultNumberOption(string contactId, string phone)
        {
            lock (_favorites)
            {
                // The indexer overwrites, so each key has at most one default number. Nothing in
                // this class removes a default except deleting a personal contact.
                _defaultNumbers[contactId] = phone;
                SaveOptions();
            }
            DefaultNumbersOptionUpdated?.Invoke(this, new ContactDefaultNumberEventArgs(contactId, phone));
        }

        /// <summary>
        /// A personal contact's ID: the user as given when it holds '@' (or no domain is known),
        /// else "user@domain".
        /// </summary>
        private static string Address(string username, string domain)
        {
            username = username.Trim();
            return username.Contains("@") || string.IsNullOrEmpty(domain) ? username : username + "@" + domain;
        }

        /// <summary>
        /// Sets the names and the number of a personal contact. "Ann Lee" gives first name "Ann"
        /// and last name "Lee".
        /// </summary>
        private void Fill(Contact contact, string displayName, string username)
        {
            // Splits at the first run of spaces only, so "Ann Maria Lee" gives "Ann" and "Maria
            // Lee". A null or blank name leaves both parts empty.
            var names = (displayName ?? string.Empty).Trim().Split(new[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
            contact.Firstname = names.Length > 0 ? names[0] : string.Empty;
            contact.Lastname = names.Length > 1 ? names[1].Trim() : string.Empty;
            contact.Username = username.Trim();
            // Replaces any earlier numbers with a single OTHER number equal to the username.
            contact.PhoneNumbers = new List<ContactNumber> { new ContactNumber(contact.Username, PhoneType.OTHER) };
            contact.Avatar = FindAvatar(contact.Username);
        }

        /// <summary>
        /// The picture saved for this user in the contacts picture folder, named after the user.
        /// </summary>
        private string FindAvatar(string username)
        {
            try
            {
                // The comparison is exact. For user "1001", "1001.png" matches but "1001_old.png"
                // does not. A missing folder or any IO error gives null.
                return Directory.GetFiles(_manager.ContactsPicturesPath)
                    .FirstOrDefault(f => Path.GetFileNameWithoutExtension(f) == username);
            }
            catch (System.Exception)
            {
                return null;
            }
        }

        private Contact Personal(Contact contact)
        {
            if (contact == null)
                return null;
            lock (Contacts)
            {
                // Matches on LinphoneRefKey only, so the caller's copy may have stale names or
                // numbers.
                return Contacts.FirstOrDefault(c => c.LinphoneRefKey == contact.LinphoneRefKey);
            }
        }

        private static void AddNumber(Contact contact, string number, PhoneType kind)
        {
            if (!string.IsNullOrWhiteSpace(number))
                contact.PhoneNumbers.Add(new ContactNumber(number, kind));
        }

        // The key a contact's options are stored under: an Outlook ID or a personal LinphoneRefKey.
        private static string Key(Contact contact)
        {
            return contact.IsMsOutlookContact ? contact.ID : contact.LinphoneRefKey;
        }

        private bool IsContactKey(string key)
        {
            // Scans both lists on every call. LoadFavoriteOptions and LoadDefaultNumberOptions
            // call it once per stored option.
            return Contacts.ToList().Concat(OutlookContacts.ToList()).Any(c => Key(c) == key);
        }

        private Account DefaultAccount()
        {
            // An unset entry is read as an empty string and passed to FindAccount.
            return _manager.AccountService.FindAccount(_manager.ConfigurationService.Get(ConfSection.Main, ConfEntry.DefaultAccount, string.Empty));
        }

        private void LoadContacts()
        {
            string path = _manager.BuildStoragePath(ContactsFile);
            var loaded = new List<Contact>();
            if (File.Exists(path))
            {
                try
                {
                    foreach (var element in XElement.Load(path).Elements("Contact"))
                    {
                        // The stored id is used as saved, not rebuilt from the username and a
                        // domain.
                        var contact = new Contact(new ContactID((string)element.Attribute("id")))
                        {
                            IsPersonal = true,
                            LinphoneRefKey = (string)element.Attribute("key")
                        };
                        Fill(contact, (string)element.Attribute("name"), (string)element.Attribute("username"));
                        loaded.Add(contact);
                    }
                }
                catch (System.Exception ex)
                {
                    // The contacts parsed before a bad element are still kept. A missing file
                    // gives an empty list.
                    LOG.Error($"Failed to read contacts {path}: {ex.Message}");
                }
            }
            lock (Contacts)
            {
                Contacts.Clear();
                loaded.ForEach(Contacts.Add);
            }
        }

        // Called under the Contacts lock.
        private void SaveContacts()
        {
            string path = _manager.BuildStoragePath(ContactsFile);
            try
            {
                // Rewrites the whole file on each save. The name is saved as Fullname and split
                // again by Fill on load.
                new XElement("Contacts", Contacts.Select(c => new XElement("Contact",
                    new XAttribute("key", c.LinphoneRefKey),
                    new XAttribute("name", c.Fullname),
                    new XAttribute("username", c.Username),
                    new XAttribute("id", c.ID)))).Save(path);
            }
            catch (System.Exception ex)
            {
                LOG.Error($"Failed to save contacts {path}: {ex.Message}");
            }
        }

        private void LoadOptions()
        {
            string path = _manager.BuildStoragePath(OptionsFile);
            lock (_favorites)
            {
                _favorites.Clear();
                // Cleared before the existence check, so a missing file leaves no options.
                _defaultNumbers.Clear();
                if (!File.Exists(path))
                    return;
                try
                {
                    var root = XElement.Load(path);
                    foreach (var element in root.Elements("Favorite"))
                        _favorites.Add(new KeyValuePair<string, string>((string)element.Attribute("contact"), (string)element.Attribute("phone")));
                    foreach (var element in root.Elements("DefaultNumber"))
                        _defaultNumbers[(string)element.Attribute("contact")] = (string)element.Attribute("phone");
                }
                catch (System.Exception ex)
                {
                    LOG.Error($"Failed to read contact options {path}: {ex.Message}");
                }
            }
        }

        // Called under the _favorites lock.
        private void SaveOptions()
        {
            string path = _manager.BuildStoragePath(OptionsFile);
            try
            {
                // The whole file is rewritten with favourites first, then default numbers.
                new XElement("ContactOptions",
                    _favorites.Select(f => new XElement("Favorite", new XAttribute("contact", f.Key), new XAttribute("phone", f.Value))),
                    _defaultNumbers.Select(d => new XElement("DefaultNumber", new XAttribute("contact", d.Key), new XAttribute("phone", d.Value)))).Save(path);
            }
            catch (System.Exception ex)
            {
                LOG.Error($"Failed to save contact options {path}: {ex.Message}");
            }
        }
    }
}
