/*
 * Binds one phone number of a contact to the view, along with its type and its default and
 * favorite flags. Each user action is exposed as a command whose handler only raises an event
 * carrying the number. The owner subscribed to StartChatRequest, MakeCallRequest,
 * DefaultNumberChanged or FavoriteToggled does the actual work and sets the flags. Every property
 * setter raises PropertyChanged through this class's own OnPropertyChanged, and instances sort by
 * their number text.
 */
using System;
using System.ComponentModel;
using com.daldator.eqall.core.Model;
using com.daldator.eqall.windows.Args;
using com.daldator.eqall.windows.Model;
using log4net;

namespace com.daldator.eqall.windows.ViewModel
{
    public class PhoneNumberViewModel : IComparable<PhoneNumberViewModel>, INotifyPropertyChanged
    {
        private string _phoneNumber;
        private PhoneType _numberType;
        private bool _isDefault;
        private bool _isFavorite;
        private bool _showDefault;
        private bool _allowFavorite;

        public event EventHandler<StartChatEventArgs> StartChatRequest;
        public event EventHandler<MakeCallEventArgs> MakeCallRequest;
        public event EventHandler<DefaultNumberChangedEventArgs> DefaultNumberChanged;
        public event EventHandler FavoriteToggled;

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
        /// A number starts as PhoneType.OTHER until a type is assigned.
        /// </summary>
        public PhoneNumberViewModel()
        {
            _numberType = PhoneType.OTHER;
        }

        /// <summary>
        /// Runs the parameterless constructor first, so the type default is in place before it is
        /// overwritten. The setters fire PropertyChanged while no listener can be attached yet.
        /// </summary>
        public PhoneNumberViewModel(string number, PhoneType type) : this()
        {
            PhoneNumber = number;
            NumberType = type;
        }

        public int CompareTo(PhoneNumberViewModel other)
        {
            // A null other sorts after this instance. PhoneNumber must be non-null on this side
            // because string.CompareTo is called on it. The comparison is culture-sensitive text
            // order, so "+46..." and "046..." sort as different strings.
            if (other == null)
                return -1;

            return PhoneNumber.CompareTo(other.PhoneNumber);
        }

        public string PhoneNumber
        {
            get { return _phoneNumber; }
            set {
                _phoneNumber = value;
                OnPropertyChanged("PhoneNumber");
            }
        }

        public PhoneType NumberType
        {
            get { return _numberType; }
            set { _numberType = value;  OnPropertyChanged("NumberType"); }
        }

        public bool IsDefault
        {
            get { return _isDefault; }
            set { _isDefault = value;  OnPropertyChanged("IsDefault"); }
        }

        public bool IsFavoriteNumber
        {
            get { return _isFavorite; }
            set { _isFavorite = value;  OnPropertyChanged("IsFavoriteNumber"); }
        }

        public bool ShowDefaultSelection
        {
            get { return _showDefault; }
            set { _showDefault = value;  OnPropertyChanged("ShowDefaultSelection"); }
        }
        public bool AllowFavoriteNumber
        {
            get { return _allowFavorite; }
            set { _allowFavorite = value;  OnPropertyChanged("AllowFavoriteNumber"); }
        }

        /// <summary>
        /// Each read builds a new ActionCommand over SendMessageAction with an always-true
        /// CanSendMessage, so the command is always enabled. The other commands below follow the
        /// same pattern.
        /// </summary>
        public ActionCommand SendMessageCommand
        {
            get { return new ActionCommand(SendMessageAction, CanSendMessage); }
        }

        private bool CanSendMessage(object arg)
        {
            return true;
        }

        private void SendMessageAction(object args)
        {
            if (StartChatRequest != null)
            {
                // Only the number is sent as the receiver; ContactModel is left unset, unlike in
                // ChatViewModel.StartChat. Nothing happens when no handler is attached.
                StartChatRequest(this, new StartChatEventArgs() { Receiver = PhoneNumber });
            }
        }

        public ActionCommand MakeCallCommand
        {
            get { return new ActionCommand(MakeCallAction, CanMakeCall); }
        }

        private bool CanMakeCall(object arg)
        {
            return true;
        }

        private void MakeCallAction(object args)
        {
            if (MakeCallRequest != null)
            {
                // The call request carries the number and a false flag, and placing the call is
                // left to the handlers.
                MakeCallRequest(this, new MakeCallEventArgs(PhoneNumber, false));
            }
        }

        public ActionCommand SetDefaultNumberCommand
        {
            get { return new ActionCommand(SetDefaultNumberAction, CanSetDefaultNumber); }
        }

        private bool CanSetDefaultNumber(object arg)
        {
            return true;
        }

        private void SetDefaultNumberAction(object args)
        {
            // A boolean parameter tells whether the choice is also stored (false when a stored
            // default is only shown); any other parameter, null included, stores it.
            var setDefault = true;
            // Only a boxed bool counts here. A string such as "False" coming from a command
            // parameter is not parsed and leaves setDefault true.
            if(args is Boolean)
            {
                setDefault = (bool) args;
            }
            // This method leaves IsDefault unchanged. Any change to that flag comes from outside
            // through the IsDefault setter.
            if (DefaultNumberChanged != null)
            {
                DefaultNumberChanged(this, new DefaultNumberChangedEventArgs(PhoneNumber, setDefault));
            }
        }

        public ActionCommand MarkFavoriteCommand
        {
            get { return new ActionCommand(MarkFavoriteAction, CanMarkFavorite); }
        }

        private bool CanMarkFavorite(object arg)
        {
            return true;
        }

        private void MarkFavoriteAction(object args)
        {
            // The event carries no state, and IsFavoriteNumber stays as it is until something sets
            // it.
            if (FavoriteToggled != null)
            {
                FavoriteToggled(this, EventArgs.Empty);
            }
            
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            // The name is passed as a plain string, so the names used in the setters must match
            // the property names exactly for bindings to refresh.
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
