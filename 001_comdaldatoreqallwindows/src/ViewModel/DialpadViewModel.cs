using System;
using com.daldator.eqall.windows.Args;
using com.daldator.eqall.windows.Interfaces;

namespace com.daldator.eqall.windows.ViewModel
{
    /// <summary>
    /// The number being dialled and the request to call it. The dial string is passed on as it
    /// is: an empty one asks for a redial, and the receiver of MakeCallRequested checks it.
    /// </summary>
    public class DialpadViewModel : ViewModelBase, ISubscribeEvents
    {
        private string _remotePartyNumber = string.Empty;
        private bool _isDialTextFocused;

        public event EventHandler<MakeCallEventArgs> MakeCallRequested;

        public DialpadViewModel(CallsViewModel calls, ContactsViewModel contacts)
        {
        }

        public string RemotePartyNumber
        {
            get
            {
                return _remotePartyNumber;
            }

            set
            {
                // The view appends to the number and reads its length, so it is never null.
                _remotePartyNumber = value ?? string.Empty;
                OnPropertyChanged("RemotePartyNumber");
            }
        }

        public bool IsDialTextFocused
        {
            get
            {
                return _isDialTextFocused;
            }

            set
            {
                _isDialTextFocused = value;
                OnPropertyChanged("IsDialTextFocused");
            }
        }

        /// <summary>
        /// The parameter is true for a video call.
        /// </summary>
        public ActionCommand MakeCallCommand
        {
            get { return new ActionCommand(MakeCallAction, CanMakeCall); }
        }

        private bool CanMakeCall(object arg)
        {
            return true;
        }

        private void MakeCallAction(object arg)
        {
            MakeCallRequested?.Invoke(this, new MakeCallEventArgs(RemotePartyNumber, arg is bool && (bool)arg));
        }

        bool _key0Pressed;
        public bool Key0Pressed
        {
            get
            {
                return _key0Pressed;
            }

            set
            {
                _key0Pressed = value;
                OnPropertyChanged("Key0Pressed");
            }
        }

        bool _key1Pressed;
        public bool Key1Pressed
        {
            get
            {
                return _key1Pressed;
            }

            set
            {
                _key1Pressed = value;
                OnPropertyChanged("Key1Pressed");
            }
        }

        bool _key2Pressed;
        public bool Key2Pressed
        {
            get
            {
                return _key2Pressed;
            }

            set
            {
                _key2Pressed = value;
                OnPropertyChanged("Key2Pressed");
            }
        }

        bool _key3Pressed;
        public bool Key3Pressed
        {
            get
            {
                return _key3Pressed;
            }

            set
            {
                _key3Pressed = value;
                OnPropertyChanged("Key3Pressed");
            }
        }

        bool _key4Pressed;
        public bool Key4Pressed
        {
            get
            {
                return _key4Pressed;
            }

            set
            {
                _key4Pressed = value;
                OnPropertyChanged("Key4Pressed");
            }
        }

        bool _key5Pressed;
        public bool Key5Pressed
        {
            get
            {
                return _key5Pressed;
            }

            set
            {
                _key5Pressed = value;
                OnPropertyChanged("Key5Pressed");
            }
        }

        bool _key6Pressed;
        public bool Key6Pressed
        {
            get
            {
                return _key6Pressed;
            }

            set
            {
                _key6Pressed = value;
                OnPropertyChanged("Key6Pressed");
            }
        }

        bool _key7Pressed;
        public bool Key7Pressed
        {
            get
            {
                return _key7Pressed;
            }

            set
            {
                _key7Pressed = value;
                OnPropertyChanged("Key7Pressed");
            }
        }

        bool _key8Pressed;
        public bool Key8Pressed
        {
            get
            {
                return _key8Pressed;
            }

            set
            {
                _key8Pressed = value;
                OnPropertyChanged("Key8Pressed");
            }
        }

        bool _key9Pressed;
        public bool Key9Pressed
        {
            get
            {
                return _key9Pressed;
            }

            set
            {
                _key9Pressed = value;
                OnPropertyChanged("Key9Pressed");
            }
        }

        bool _keyStarPressed;
        public bool KeyStarPressed
        {
            get
            {
                return _keyStarPressed;
            }

            set
            {
                _keyStarPressed = value;
                OnPropertyChanged("KeyStarPressed");
            }
        }

        bool _keyPoundPressed;
        public bool KeyPoundPressed
        {
            get
            {
                return _keyPoundPressed;
            }

            set
            {
                _keyPoundPressed = value;
                OnPropertyChanged("KeyPoundPressed");
            }
        }

        public void SubscribeForEvents()
        {
        }

        public void UnsubscribeEvents()
        {
        }

        public void UpdateNotifications()
        {
        }
    }
}
