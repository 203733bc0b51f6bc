using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Windows.Media;
using com.daldator.eqall.core.Model;
using com.daldator.eqall.windows.Args;
using com.daldator.eqall.windows.Services;
using com.daldator.eqall.windows.Utilities;

namespace com.daldator.eqall.windows.ViewModel
{
    /// <summary>
    /// One row of the contact list: a personal or Outlook contact, or a phonebook entry of an
    /// account, with its numbers. Requests for call, chat, edit and delete go to the handlers
    /// attached by the owner.
    /// </summary>
    public class ContactViewModel : ViewModelBase, IComparable<ContactViewModel>
    {
        private static int _lastViewModelID;

        private string _contactUI;
        private string _defaultNumber;
        private string _presenceStatus;
        private bool _isFavorite;
        private bool _isSelected;
        private ImageSource _avatar;
        private SolidColorBrush _avatarBrushColor;

        public event EventHandler<MakeCallEventArgs> MakeCallRequest;
        public event EventHandler<StartChatEventArgs> StartChatRequest;
        public event EventHandler<Contact> ContactUpdateRequest;
        public event EventHandler<Contact> ContactDeleteRequest;

        public ContactViewModel(Contact contact)
        {
            ViewModelID = Interlocked.Increment(ref _lastViewModelID);
            Contact = contact;
            UpdateFromContact();
        }

        public ContactViewModel(PhonebookItem item, Account account)
        {
            ViewModelID = Interlocked.Increment(ref _lastViewModelID);
            PhonebookContact = item;
            Account = account;
            ContactUI = (item.FirstName + " " + item.LastName).Trim();
            AvatarBrushColor = new SolidColorBrush(Colors.SteelBlue);
        }

        /// <summary>
        /// Takes the caption, the avatar and the numbers from the contact again, after the contact
        /// was edited.
        /// </summary>
        public void UpdateFromContact()
        {
            ContactUI = Contact.ContactName_ForUI;
            Avatar = null;
            for (int i = 0; i < Numbers.Count && i < Contact.PhoneNumbers.Count; i++)
            {
                Numbers[i].PhoneNumber = Contact.PhoneNumbers[i].Number;
            }
        }

        #region Properties
        public Contact Contact { get; }

        public PhonebookItem PhonebookContact { get; }

        public Account Account { get; }

        public ObservableCollection<PhoneNumberViewModel> Numbers { get; } = new ObservableCollection<PhoneNumberViewModel>();

        /// <summary>
        /// Unique per instance; a copy made for a history row carries the ID of its origin.
        /// </summary>
        public int ViewModelID { get; set; }

        public string ContactUI
        {
            get { return _contactUI; }
            set { _contactUI = value; OnPropertyChanged("ContactUI"); }
        }

        public string DefaultNumber
        {
            get { return _defaultNumber; }
            set { _defaultNumber = value; OnPropertyChanged("DefaultNumber"); }
        }

        public string PresenceStatus
        {
            get { return _presenceStatus; }
            set { _presenceStatus = value; OnPropertyChanged("PresenceStatus"); }
        }

        public bool IsFavorite
        {
            get { return _isFavorite; }
            set { _isFavorite = value; OnPropertyChanged("IsFavorite"); }
        }

        public bool IsSelected
        {
            get { return _isSelected; }
            set { _isSelected = value; OnPropertyChanged("IsSelected"); }
        }

        /// <summary>
        /// A contact's picture is loaded on first read.
        /// </summary>
        public ImageSource Avatar
        {
            get
            {
                if (_avatar == null && Contact != null)
                {
                    bool isDefaultAvatar;
                    _avatar = ImageHelper.LoadContactAvatar(Contact.Avatar, out isDefaultAvatar);
                }
                return _avatar;
            }
            set { _avatar = value; OnPropertyChanged("Avatar"); }
        }

        public SolidColorBrush AvatarBrushColor
        {
            get { return _avatarBrushColor; }
            set { _avatarBrushColor = value; OnPropertyChanged("AvatarBrushColor"); }
        }

        /// <summary>
        /// The key the contact service stores favourite and default numbers under: the Outlook ID,
        /// the personal contact's LinphoneRefKey, or the phonebook first and last name joined.
        /// </summary>
        private string ContactKey
        {
            get
            {
                if (Contact != null)
                {
                    return Contact.IsMsOutlookContact ? Contact.ID : Contact.LinphoneRefKey;
                }
                return PhonebookContact.FirstName + PhonebookContact.LastName;
            }
        }

        /// <summary>
        /// The default number, else the first number.
        /// </summary>
        private string CallNumber
        {
            get { return !string.IsNullOrEmpty(DefaultNumber) ? DefaultNumber : Numbers.FirstOrDefault()?.PhoneNumber; }
        }
        #endregion

        #region Commands
        /// <summary>
        /// Calls the number given as parameter, else the default number.
        /// </summary>
        public ActionCommand MakeCallCommand
        {
            get { return new ActionCommand(MakeCallAction, (o) => true); }
        }

        private void MakeCallAction(object arg)
        {
            var number = arg as string;
            MakeCallRequest?.Invoke(this, new MakeCallEventArgs(string.IsNullOrEmpty(number) ? CallNumber : number, false));
        }

        public ActionCommand SendMessageCommand
        {
            get { return new ActionCommand(SendMessageAction, (o) => true); }
        }

        private void SendMessageAction(object arg)
        {
            StartChatRequest?.Invoke(this, new StartChatEventArgs() { Receiver = CallNumber, ContactModel = this });
        }

        /// <summary>
        /// Toggles the favourite mark of the default (or first) number; on a favourite row, unmarks
        /// its number.
        /// </summary>
        public ActionCommand MarkFavoriteCommand
        {
            get { return new ActionCommand(MarkFavoriteAction, (o) => true); }
        }

        private void MarkFavoriteAction(object arg)
        {
            var number = Numbers.FirstOrDefault(n => n.PhoneNumber == CallNumber);
            bool isFavorite = number != null ? !number.IsFavoriteNumber : !IsFavorite;
            ServiceManager.Instance.ContactService.UpdateFavoriteOption(ContactKey, CallNumber, isFavorite);
        }
        #endregion

        #region Methods
        public void UpdateContact()
        {
            ContactUpdateRequest?.Invoke(this, Contact);
        }

        public void DeleteContact()
        {
            ContactDeleteRequest?.Invoke(this, Contact);
        }

        public void AddMakeCallMethod(EventHandler<MakeCallEventArgs> handler)
        {
            MakeCallRequest += handler;
        }

        public void RemoveMakeCallMethod(EventHandler<MakeCallEventArgs> handler)
        {
            MakeCallRequest -= handler;
        }

        public void AddStartChatMethod(EventHandler<StartChatEventArgs> handler)
        {
            StartChatRequest += handler;
        }

        public void RemoveStartChatMethod(EventHandler<StartChatEventArgs> handler)
        {
            StartChatRequest -= handler;
        }

        public void AddContactUpdateMethod(EventHandler<Contact> handler)
        {
            ContactUpdateRequest += handler;
        }

        public void RemoveContactUpdateMethod(EventHandler<Contact> handler)
        {
            ContactUpdateRequest -= handler;
        }

        public void AddContactDeleteMethod(EventHandler<Contact> handler)
        {
            ContactDeleteRequest += handler;
        }

        public void RemoveContactDeleteMethod(EventHandler<Contact> handler)
        {
            ContactDeleteRequest -= handler;
        }

        /// <summary>
        /// Listens to the favourite and default toggles of the numbers present now.
        /// </summary>
        public void SubscribeForEvents()
        {
            foreach (var number in Numbers)
            {
                number.FavoriteToggled += OnFavoriteToggled;
                number.DefaultNumberChanged += OnDefaultNumberChanged;
            }
        }

        public void UnsubscribeEvents()
        {
            foreach (var number in Numbers)
            {
                number.FavoriteToggled -= OnFavoriteToggled;
                number.DefaultNumberChanged -= OnDefaultNumberChanged;
            }
        }

        /// <summary>
        /// The service stores the new mark and answers with FavoriteOptionUpdated, which sets it on
        /// the number.
        /// </summary>
        private void OnFavoriteToggled(object sender, EventArgs e)
        {
            var number = (PhoneNumberViewModel)sender;
            ServiceManager.Instance.ContactService.UpdateFavoriteOption(ContactKey, number.PhoneNumber, !number.IsFavoriteNumber);
        }

        /// <summary>
        /// Marks the number as the default one; a choice of the user (SaveOnDisk) is also stored.
        /// </summary>
        private void OnDefaultNumberChanged(object sender, DefaultNumberChangedEventArgs e)
        {
            foreach (var number in Numbers)
            {
                number.IsDefault = number.PhoneNumber == e.PhoneNumber;
            }
            DefaultNumber = e.PhoneNumber;
            if (e.SaveOnDisk)
            {
                ServiceManager.Instance.ContactService.UpdateDefaultNumberOption(ContactKey, e.PhoneNumber);
            }
        }

        public int CompareTo(ContactViewModel other)
        {
            if (other == null)
                return 1;
            return ViewModelID.CompareTo(other.ViewModelID);
        }
        #endregion
    }
}
