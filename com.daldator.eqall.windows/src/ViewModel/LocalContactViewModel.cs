using System;
using com.daldator.eqall.core.Model;

namespace com.daldator.eqall.windows.ViewModel
{
    /// <summary>
    /// The default account shown at the top of the window, with its registration state, and the
    /// way back to a running call.
    /// </summary>
    public class LocalContactViewModel : ViewModelBase
    {
        private readonly CallsViewModel _callsViewModel;
        private Account _defaultAccount;

        public event EventHandler NavigateCallViewEvent;

        public LocalContactViewModel(CallsViewModel callsViewModel)
        {
            _callsViewModel = callsViewModel;
        }

        /// <summary>
        /// The registration state is bound through the account, which raises its own changes.
        /// </summary>
        public Account DefaultAccount
        {
            get { return _defaultAccount; }
            set
            {
                _defaultAccount = value;
                OnPropertyChanged("DefaultAccount");
            }
        }

        /// <summary>
        /// Enabled while a call is in the foreground.
        /// </summary>
        public ActionCommand RestoreCallViewCommand
        {
            get { return new ActionCommand(RestoreCallViewAction, CanRestoreCallView); }
        }

        private bool CanRestoreCallView(object arg)
        {
            return _callsViewModel.ForegroundCall != null;
        }

        private void RestoreCallViewAction(object arg)
        {
            NavigateCallViewEvent?.Invoke(this, EventArgs.Empty);
        }

        #region Events
        // The panel follows the account and the calls through bindings and the command state, so
        // there is nothing to attach here.
        public void SubscribeForEvents()
        {
        }

        public void UnsubscribeEvents()
        {
        }
        #endregion
    }
}
