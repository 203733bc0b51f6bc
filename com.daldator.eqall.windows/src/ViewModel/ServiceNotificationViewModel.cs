using System;
using System.ComponentModel;
using com.daldator.eqall.core.Interfaces;
using com.daldator.eqall.core.linphone;
using com.daldator.eqall.core.Model;
using com.daldator.eqall.windows.Args;
using com.daldator.eqall.windows.Interfaces;

namespace com.daldator.eqall.windows.ViewModel
{
    /// <summary>
    /// Backs the status shortcuts and the unread-message badge for the current default account.
    /// </summary>
    public class ServiceNotificationViewModel : ViewModelBase, ISubscribeEvents
    {
        private bool _isMPKOn;
        private int _unreadMessages;

        private ILinphoneService _linphoneService;
        private Account _defaultAccount;

        public event EventHandler<MakeCallEventArgs> MakeCallRequested;

        public bool IsMPKOn
        {
            get { return _isMPKOn; }
            set { _isMPKOn = value; OnPropertyChanged("IsMPKOn"); }
        }

        /// <summary>
        /// With an account, the stored value is ignored. The count comes from the account, and it
        /// is 0 unless SIP registration is Ok. The stored value is returned only when there is no
        /// account.
        /// </summary>
        public int UnreadMessages
        {
            get
            {
                if (Account != null)
                {
                    if (Account.SipRegistrationState == RegistrationState.Ok)
                        return Account.UnreadMessages;
                    else
                        return 0;
                }
                else
                    return _unreadMessages;
            }
            set
            {
                _unreadMessages= value;
                OnPropertyChanged("UnreadMessages");
            }
        }

        public ServiceNotificationViewModel(ILinphoneService svc)
        {
            _linphoneService = svc;
        }

        #region commands

        public ActionCommand ToggleDndCommand
        {
            get
            {
                return new ActionCommand(
                    ToggleDndAction, CanExecuteCommand);
            }
        }

        /// <summary>
        /// Asks the subscriber to dial "*72". This view model keeps no toggle state of its own.
        /// </summary>
        private void ToggleDndAction(object arg)
        {
            MakeCallRequested?.Invoke(this, new MakeCallEventArgs("*72"));
        }

        public ActionCommand ToggleUcfCommand
        {
            get
            {
                return new ActionCommand(
                    ToggleUcfAction, CanExecuteCommand);
            }
        }

        /// <summary>
        /// Asks the subscriber to dial "*4".
        /// </summary>
        private void ToggleUcfAction(object arg)
        {
            MakeCallRequested?.Invoke(this, new MakeCallEventArgs("*4"));
        }

        public ActionCommand ToggleVoiceMailCommand
        {
            get
            {
                return new ActionCommand(
                    ToggleVoiceMailAction, CanExecuteCommand);
            }
        }

        /// <summary>
        /// Asks the subscriber to dial "*0".
        /// </summary>
        private void ToggleVoiceMailAction(object arg)
        {
            MakeCallRequested?.Invoke(this, new MakeCallEventArgs("*0"));
        }

        /// <summary>
        /// The shortcuts stay disabled until an account is assigned.
        /// </summary>
        private bool CanExecuteCommand(object arg)
        {
            return Account != null;
        }
        #endregion

        private void OnAccountPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            var account = sender as Account;
            // Relies on Account.Equals, so an event from another account instance that compares
            // equal is also forwarded.
            if (account != null && Account.Equals(account))
            {
                switch (e.PropertyName)
                {
                    // Passes the account's change on under the same property name, which matches
                    // this view model's UnreadMessages property.
                    case "UnreadMessages":
                        OnPropertyChanged(e.PropertyName);
                        break;
                    // The count shown depends on the registration state too.
                    case "SipRegistrationState":
                        OnPropertyChanged("UnreadMessages");
                        break;
                }
            }
        }

        public Account Account
        {
            get { return _defaultAccount; }
            // Moves the PropertyChanged handler from the old account to the new one. Otherwise a
            // replaced account would keep this view model alive and keep raising updates.
            set
            {
                // Unwatch old account's SMS notifications
                if (_defaultAccount != null)
                    _defaultAccount.PropertyChanged -= OnAccountPropertyChanged;

                _defaultAccount = value;

                // Watch new account's SMS notifications
                if (_defaultAccount != null)
                    _defaultAccount.PropertyChanged += OnAccountPropertyChanged;

                OnPropertyChanged("Account");
                // UnreadMessages depends on the account, so it is raised whenever the account is
                // replaced, including when it is set to null.
                OnPropertyChanged("UnreadMessages");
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
