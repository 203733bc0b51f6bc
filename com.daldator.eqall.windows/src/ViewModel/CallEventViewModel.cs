/*
 * Wraps one call detail record for display in a call-history list. The constructor fixes a date
 * label and the username; SetContactModel later settles the shown name, the contact view model and
 * whether adding a contact is offered. The chat, call and add-contact commands raise events that
 * listeners attach through the paired Add/Remove methods, and each event carries the username or
 * the split display name. Every property setter raises OnPropertyChanged so bound views refresh.
 * Instances sort by delegating to the record's own comparison.
 */
using System;
using com.daldator.eqall.core.Model;
using com.daldator.eqall.windows.Args;
using com.daldator.eqall.windows.Model;
using com.daldator.eqall.core.Enums;
using com.daldator.eqall.core;
using System.Windows.Media;

namespace com.daldator.eqall.windows.ViewModel
{
    public class CallEventViewModel : ViewModelBase, IComparable<CallEventViewModel>
    {
        /// <summary>
        /// Read directly by SortDate, so a missing record is seen there as null, while the
        /// CallEvent getter replaces null with a placeholder record.
        /// </summary>
        private CallDetailRecord _callEvent;

        private ContactViewModel _contactModel;
        private string _displayName;
        private ImageSource _avatar;
        private string _callDate;
        /// <summary>
        /// Starts true from the parameterless constructor. UpdateParams sets it false for service
        /// codes, and SetContactModel sets it false for known contacts.
        /// </summary>
        private bool _allowAddContact;
        private string _username;
        /// <summary>
        /// Stays false unless a record whose status is neither MISSED nor FAILED is assigned.
        /// </summary>
        private bool _displayCallStatus;

        public CallEventViewModel()
            : base()
        {
            _allowAddContact = true;
        }

        public event EventHandler<AddContactEventArgs> NewContactAdded;
        public event EventHandler<StartChatEventArgs> StartChatRequest;
        public event EventHandler<MakeCallEventArgs> MakeCallRequest;      

        /// <summary>
        /// callEvent must not be null, because its StartTime is read right after assignment. The
        /// day difference uses calendar dates, so a call late on the previous day still counts as 1
        /// and gives "Yesterday". Older dates, and future ones where Days is negative, fall to the
        /// day-month-year format.
        /// </summary>
        public CallEventViewModel(CallDetailRecord callEvent)
            : this()
        {
            // Assigning through the property also sets DisplayCallStatus from the record's status.
            CallEvent = callEvent;
            if (callEvent.StartTime.Date == DateTime.Today)
            {
                CallDate = "Today";
            }
            else if ((DateTime.Today - callEvent.StartTime.Date).Days == 1)
            {
                CallDate = "Yesterday";
            }
            else
            {
                CallDate = callEvent.StartTime.ToString("d-MMM-yy");
            }
            Username = CallEvent.Username;
        }

        /// <summary>
        /// Shows the given name, but maps three service codes to labels and turns off adding a
        /// contact for them, e.g. "*72" becomes "DND". Any other name is kept as given, and
        /// AllowAddContact is left as it was.
        /// </summary>
        private void UpdateParams(string displayName)
        {
            DisplayName = displayName;

            switch (DisplayName)
            {
                case "*0":
                    {
                        DisplayName = "VoiceMail";
                        AllowAddContact = false;
                        return;
                    }
                case "*72":
                    {
                        DisplayName = "DND";
                        AllowAddContact = false;
                        return;
                    }
                case "*4":
                    {
                        DisplayName = "UCF";
                        AllowAddContact = false;
                        return;
                    }
            }
        }

        public void AddStartChatMethod(EventHandler<StartChatEventArgs> handler)
        {
            StartChatRequest += handler;
        }

        public void RemoveStartChatMethod(EventHandler<StartChatEventArgs> handler)
        {
            StartChatRequest -= handler;
        }

        public void AddMakeCallMethod(EventHandler<MakeCallEventArgs> handler)
        {
            MakeCallRequest += handler;
        }

        public void RemoveMakeCallMethod(EventHandler<MakeCallEventArgs> handler)
        {
            MakeCallRequest -= handler;
        }

        /// <summary>
        /// A new ActionCommand is built on each read. Its CanExecute always returns true.
        /// </summary>
        public ActionCommand SendMessageCommand
        {
            get
            {
                return (new ActionCommand(SendMessageAction,
                   CanSendMessage));
            }
        }

        private bool CanSendMessage(object arg)
        {
            return true;
        }

        /// <summary>
        /// Raises StartChatRequest with Username as the receiver. It does nothing when no handler
        /// is attached.
        /// </summary>
        internal void SendMessageAction(object args)
        {
            if (StartChatRequest != null)
                StartChatRequest(this, new StartChatEventArgs { Receiver = Username });
        }

        public ActionCommand MakeCallCommand
        {
            get
            {
                return (new ActionCommand(MakeCallAction,
                   CanMakeCall));
            }
        }

        private bool CanMakeCall(object arg)
        {
            return true;
        }

        /// <summary>
        /// Raises MakeCallRequest for Username. It does nothing when no handler is attached.
        /// </summary>
        internal void MakeCallAction(object args)
        {
            if (MakeCallRequest != null)
                MakeCallRequest(this, new MakeCallEventArgs(Username, false));
        }

        public ContactViewModel ContactModel
        {
            get { return _contactModel; }
            set { _contactModel = value; OnPropertyChanged("ContactModel"); }
        }

        /// <summary>
        /// Refreshes the notifications.
        /// </summary>
        public void RefreshNotifications()
        {
            OnPropertyChanged("CallDate");
            OnPropertyChanged("StartTime");
        }

        #region AddContact

        public ActionCommand AddContactCommand
        {
            get
            {
                return (new ActionCommand(ExecuteAddCommand,
                   CanExecuteAdd));
            }
        }

        /// <summary>
        /// Ties whether the add-contact command is enabled to AllowAddContact.
        /// </summary>
        private bool CanExecuteAdd(object arg)
        {
            return AllowAddContact;
        }

        public void AddContactAddMethod(EventHandler<AddContactEventArgs> handler)
        {
            NewContactAdded += handler;
        }

        public void RemoveContactAddMethod(EventHandler<AddContactEventArgs> handler)
        {
            NewContactAdded -= handler;
        }

        /// <summary>
        /// Splits DisplayName on single spaces: the first word becomes FirstName and the remaining
        /// words, joined by spaces, become LastName. For example, "Ann Marie Lee" gives "Ann" and
        /// "Marie Lee". A one-word name goes whole into FirstName with an empty LastName. A null
        /// DisplayName makes FirstName the Username. Remote is the Username in every case.
        /// </summary>
        private void ExecuteAddCommand(object args)
        {
            string[] splitedName = DisplayName?.Split(' ');
            AddContactEventArgs addContactArgs = new AddContactEventArgs()
            {
                FirstName = splitedName != null ? splitedName.Length > 1 ? splitedName[0] : DisplayName : Username, 
                LastName = string.Empty,
                Remote = Username
            };

            if (splitedName != null)
            {
                for (int i = 1; i < splitedName.Length; i++)
                {
                    if (i != 1)
                        addContactArgs.LastName += " ";

                    addContactArgs.LastName += splitedName[i];
                }
            }

            if (NewContactAdded != null)
                NewContactAdded(this, addContactArgs);
        }
        #endregion

        /// <summary>
        /// Rebuilds ContactModel as a new ContactViewModel rather than keeping the instance passed
        /// in. It uses the Contact constructor when a Contact exists, otherwise the phonebook
        /// contact with its account.
        /// </summary>
        public void SetContactModel(ContactViewModel contactModel)
        {
           if (contactModel != null)
           {
               if (contactModel.Contact != null)
                ContactModel = new ContactViewModel(contactModel.Contact);
               else
                   ContactModel = new ContactViewModel(contactModel.PhonebookContact, contactModel.Account);
               // This must run after ContactModel is assigned. For an unknown caller UpdateParams
               // runs last, so the service codes keep "Add contact" off.
               UpdateParams(contactModel.ContactUI);
               // The copy does not carry the identifier or avatar of the source, so both are set
               // by hand.
               ContactModel.ViewModelID = contactModel.ViewModelID;
               ContactModel.Avatar = contactModel.Avatar;
               // A known contact can't be added again, so the command is turned off whatever
               // UpdateParams did.
               AllowAddContact = false;
           }
            else
           {
               // With no contact match, a bare Contact is built from the record's username. The
               // name shown falls back to the username when the record has no display name.
               ContactModel = new ContactViewModel(new Contact(new ContactID(CallEvent.Username)));
               string name = string.IsNullOrEmpty(CallEvent.DisplayName) ? CallEvent.Username : CallEvent.DisplayName;

               // Set before UpdateParams so that a service code can still turn it back off.
               AllowAddContact = true;
               UpdateParams(name);
           }
        }

        /// <summary>
        /// Gives a missing record the current time, so such an item sorts as if the call were
        /// happening now.
        /// </summary>
        public DateTime SortDate
        {
            get
            {
                if (_callEvent == null)
                    return DateTime.Now;

                return _callEvent.StartTime;
            }
        }

        public CallDetailRecord CallEvent
        {
            get
            {
                // Creates and keeps a placeholder record on first read, so callers of this getter
                // never get null.
                return _callEvent ?? (_callEvent = new CallDetailRecord(null, string.Empty, string.Empty));
            }
            set
            {
                _callEvent = value;
                if (_callEvent != null)
                {
                    // Only computed for a non-null record. Assigning null leaves the previous
                    // value in place.
                    DisplayCallStatus = (_callEvent.Status != CDRState.MISSED && _callEvent.Status != CDRState.FAILED);
                }
                OnPropertyChanged("CallEvent");
            }
        }

        public string DisplayName
        {
            get { return _displayName; }
            set
            {
                _displayName = value;
                OnPropertyChanged("DisplayName");
            }
        }

        public string Username
        {
            get { return _username; }
            set
            {
                _username = value;
                OnPropertyChanged("Username");
            }
        }

        public ImageSource Avatar
        {
            get { return _avatar; }
            set
            {
                _avatar = value;
                OnPropertyChanged("Avatar");
            }
        }

        public string CallDate
        {
            get { return _callDate; }
            set
            {
                _callDate = value;
                OnPropertyChanged("CallDate");
            }
        }

        /// <summary>
        /// Formats Duration as seconds, with hours shown only when needed. For example, 3725 gives
        /// seconds 5, minutes 62 and hours 1; minutes are then reduced to 2, giving "1h 02m 05s".
        /// 125 gives "2m 05s". Missed or failed calls, and a Duration of -1, show nothing.
        /// </summary>
        public string Duration
        {
            get
            {
                if (CallEvent == null ||
                    CallEvent.Duration == -1 ||
                    CallEvent.Status == CDRState.MISSED ||
                    CallEvent.Status == CDRState.FAILED)
                    return string.Empty;

                // local variables
                int hours = 0;
                int minutes = 0;
                int seconds = 0;
                if (CallEvent.Duration > 0)
                {
                    seconds = CallEvent.Duration % 60;
                    minutes = CallEvent.Duration / 60;
                    hours = CallEvent.Duration / 3600;
                }

                if (hours > 0)
                {
                    minutes = minutes % 60;
                    return string.Format("{0}h {1:00}m {2:00}s", hours, minutes, seconds);
                }
                else
                 if (minutes > 0)
                {
                    return string.Format("{0}m {1:00}s", minutes, seconds);
                }
                else
                {
                    // Under a minute the seconds are not zero-padded, so 7 gives "0m 7s". Zero and
                    // negative durations other than -1 give "0m 0s".
                    return string.Format("0m {0}s", seconds);
                }
            }
        }

        public bool AllowAddContact
        {
            get { return _allowAddContact; }
            set
            {
                _allowAddContact = value;
                OnPropertyChanged("AllowAddContact");
            }
        }

        public bool DisplayCallStatus
        {
            get
            {
                return _displayCallStatus;
            }
            set
            {
                _displayCallStatus = value;
                OnPropertyChanged("DisplayCallStatus");
            }
        }

        /// <summary>
        /// A null other returns -1, so this item orders before it.
        /// </summary>
        public int CompareTo(CallEventViewModel other)
        {
            return other != null ? CallEvent.CompareTo(other.CallEvent) : -1;
        }
    }
}
