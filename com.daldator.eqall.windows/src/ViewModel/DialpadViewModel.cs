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

        /// <summary>
        /// Set by the view while a key is held down.
        /// </summary>
        public bool Key0Pressed { get; set; }
        public bool Key1Pressed { get; set; }
        public bool Key2Pressed { get; set; }
        public bool Key3Pressed { get; set; }
        public bool Key4Pressed { get; set; }
        public bool Key5Pressed { get; set; }
        public bool Key6Pressed { get; set; }
        public bool Key7Pressed { get; set; }
        public bool Key8Pressed { get; set; }
        public bool Key9Pressed { get; set; }
        public bool KeyStarPressed { get; set; }
        public bool KeyPoundPressed { get; set; }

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
