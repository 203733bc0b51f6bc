/*
 * Holds twenty programmable-key slots for the current account and turns a key press into a call or
 * intercept request that it raises as an event. After SubscribeForEvents, the slots are refilled
 * from an account's MpkItems whenever the ServiceManager singleton reports a new default account
 * or an updated configuration. Each refill first empties every slot, then copies the items in list
 * order, skipping three specific values, so the filled slots are packed from MPK_1 with no gaps.
 * MpkActionCommand receives a key as its parameter and hands it to MpkAction.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using com.daldator.eqall.core.Enums;
using com.daldator.eqall.core.Model;
using com.daldator.eqall.windows.Args;
using com.daldator.eqall.windows.Interfaces;
using com.daldator.eqall.windows.Model;
using com.daldator.eqall.windows.Services;
using DialogState = com.daldator.eqall.core.Enums.DialogState;

namespace com.daldator.eqall.windows.ViewModel
{
    public class MPKViewModel : ViewModelBase, ISubscribeEvents
    {
        /// <summary>
        /// These fields back the twenty slots. Null marks an empty slot, which is the state after
        /// ResetMpks and for every slot past the last copied item.
        /// </summary>
        private MultiProgrammableKey _mpk1, _mpk2, _mpk3, _mpk4, _mpk5, _mpk6, _mpk7, _mpk8, _mpk9, _mpk10;
        private MultiProgrammableKey _mpk11, _mpk12, _mpk13, _mpk14, _mpk15, _mpk16, _mpk17, _mpk18, _mpk19, _mpk20;

        /// <summary>
        /// Each slot setter raises a change notification on every assignment, even when the value
        /// is unchanged, so setting null in ResetMpks notifies for each slot.
        /// </summary>
        public MultiProgrammableKey MPK_1
        {
            get { return _mpk1; }
            set { _mpk1 = value; OnPropertyChanged("MPK_1"); }
        }

        public MultiProgrammableKey MPK_2
        {
            get { return _mpk2; }
            set { _mpk2 = value; OnPropertyChanged("MPK_2"); }
        }

        public MultiProgrammableKey MPK_3
        {
            get { return _mpk3; }
            set { _mpk3 = value; OnPropertyChanged("MPK_3"); }
        }

        public MultiProgrammableKey MPK_4
        {
            get { return _mpk4; }
            set { _mpk4 = value; OnPropertyChanged("MPK_4"); }
        }

        public MultiProgrammableKey MPK_5
        {
            get { return _mpk5; }
            set { _mpk5 = value; OnPropertyChanged("MPK_5"); }
        }

        public MultiProgrammableKey MPK_6
        {
            get { return _mpk6; }
            set { _mpk6 = value; OnPropertyChanged("MPK_6"); }
        }

        public MultiProgrammableKey MPK_7
        {
            get { return _mpk7; }
            set { _mpk7 = value; OnPropertyChanged("MPK_7"); }
        }

        public MultiProgrammableKey MPK_8
        {
            get { return _mpk8; }
            set { _mpk8 = value; OnPropertyChanged("MPK_8"); }
        }

        public MultiProgrammableKey MPK_9
        {
            get { return _mpk9; }
            set { _mpk9 = value; OnPropertyChanged("MPK_9"); }
        }

        public MultiProgrammableKey MPK_10
        {
            get { return _mpk10; }
            set { _mpk10 = value; OnPropertyChanged("MPK_10"); }
        }

        public MultiProgrammableKey MPK_11
        {
            get { return _mpk11; }
            set { _mpk11 = value; OnPropertyChanged("MPK_11"); }
        }

        public MultiProgrammableKey MPK_12
        {
            get { return _mpk12; }
            set { _mpk12 = value; OnPropertyChanged("MPK_12"); }
        }

        public MultiProgrammableKey MPK_13
        {
            get { return _mpk13; }
            set { _mpk13 = value; OnPropertyChanged("MPK_13"); }
        }

        public MultiProgrammableKey MPK_14
        {
            get { return _mpk14; }
            set { _mpk14 = value; OnPropertyChanged("MPK_14"); }
        }

        public MultiProgrammableKey MPK_15
        {
            get { return _mpk15; }
            set { _mpk15 = value; OnPropertyChanged("MPK_15"); }
        }

        public MultiProgrammableKey MPK_16
        {
            get { return _mpk16; }
            set { _mpk16 = value; OnPropertyChanged("MPK_16"); }
        }

        public MultiProgrammableKey MPK_17
        {
            get { return _mpk17; }
            set { _mpk17 = value; OnPropertyChanged("MPK_17"); }
        }

        public MultiProgrammableKey MPK_18
        {
            get { return _mpk18; }
            set { _mpk18 = value; OnPropertyChanged("MPK_18"); }
        }

        public MultiProgrammableKey MPK_19
        {
            get { return _mpk19; }
            set { _mpk19 = value; OnPropertyChanged("MPK_19"); }
        }

        public MultiProgrammableKey MPK_20
        {
            get { return _mpk20; }
            set { _mpk20 = value; OnPropertyChanged("MPK_20"); }
        }

        /// <summary>
        /// MpkAction raises these with the key's Value. When nothing is subscribed, the ?.
        /// invocation does nothing and the key press has no effect.
        /// </summary>
        public event EventHandler<MakeCallEventArgs> MakeCallRequested;
        public event EventHandler<InterceptCallEventArgs> InterceptCallRequested;

        public MPKViewModel()
        {
            
        }

        /// <summary>
        /// The ServiceManager singleton keeps a reference to this view model until
        /// UnsubscribeEvents removes both handlers. Calling this twice without unsubscribing adds
        /// each handler twice, so every event would refill the slots twice.
        /// </summary>
        public void SubscribeForEvents()
        {
            ServiceManager.Instance.DefaultAccountChanged += OnAccountChanged;
            ServiceManager.Instance.ConfigurationUpdated += OnConfigurationUpdated;
        }

        public void UnsubscribeEvents()
        {
            ServiceManager.Instance.DefaultAccountChanged -= OnAccountChanged;
            ServiceManager.Instance.ConfigurationUpdated -= OnConfigurationUpdated;
        }

        public void UpdateNotifications()
        {
           
        }

        /// <summary>
        /// Fills the slots from a.MpkItems in list order, using a separate counter i so that
        /// skipped items leave no hole. For example, the values "100", "*4", "200" give MPK_1 =
        /// "100", MPK_2 = "200" and MPK_3 to MPK_20 null. A null account leaves every slot empty.
        /// If more than twenty items pass the filter, i goes past 19, no case matches, and the rest
        /// are dropped.
        /// </summary>
        public void UpdateAccountMpks(Account a)
        {
            ResetMpks();
            if (a == null)
                return;
            int i = 0;
            for (int j = 0; j < a.MpkItems.Count; j++)
            {
                // An item whose Value is exactly one of these three strings never takes a slot and
                // does not advance i.
                if (a.MpkItems[j].Value == "*4" || a.MpkItems[j].Value == "*72" || a.MpkItems[j].Value == "*0")
                    continue;
                switch (i)
                {
                    case 0:
                        MPK_1 = a.MpkItems[j]; break;
                    case 1:
                        MPK_2 = a.MpkItems[j]; break;
                    case 2:
                        MPK_3 = a.MpkItems[j]; break;
                    case 3:
                        MPK_4 = a.MpkItems[j]; break;
                    case 4:
                        MPK_5 = a.MpkItems[j]; break;
                    case 5:
                        MPK_6 = a.MpkItems[j]; break;
                    case 6:
                        MPK_7 = a.MpkItems[j]; break;
                    case 7:
                        MPK_8 = a.MpkItems[j]; break;
                    case 8:
                        MPK_9 = a.MpkItems[j]; break;
                    case 9:
                        MPK_10 = a.MpkItems[j]; break;
                    case 10:
                        MPK_11 = a.MpkItems[j]; break;
                    case 11:
                        MPK_12 = a.MpkItems[j]; break;
                    case 12:
                        MPK_13 = a.MpkItems[j]; break;
                    case 13:
                        MPK_14 = a.MpkItems[j]; break;
                    case 14:
                        MPK_15 = a.MpkItems[j]; break;
                    case 15:
                        MPK_16 = a.MpkItems[j]; break;
                    case 16:
                        MPK_17 = a.MpkItems[j]; break;
                    case 17:
                        MPK_18 = a.MpkItems[j]; break;
                    case 18:
                        MPK_19 = a.MpkItems[j]; break;
                    case 19:
                        MPK_20 = a.MpkItems[j]; break;
                }
                i++;
                // invalidate requery state to disable actions accordingly
                CommandManager.InvalidateRequerySuggested();

            }
        }

        /// <summary>
        /// A null NewDefaultAccount clears every slot.
        /// </summary>
        private void OnAccountChanged(object sender, DefaultAccountChangedEventArgs e)
        {
            UpdateAccountMpks(e.NewDefaultAccount);
        }

        private void ResetMpks()
        {
            // Ensure data-binding notifications for null state
            MPK_1 = MPK_2 = MPK_3 = MPK_4 = MPK_5 = MPK_6 = MPK_7 = MPK_8 = MPK_9 = MPK_10 =
                MPK_11 = MPK_12 = MPK_13 = MPK_14 = MPK_15 = MPK_16 = MPK_17 = MPK_18 = MPK_19 = MPK_20 = null;
        }

        /// <summary>
        /// Each read builds a new ActionCommand wired to MpkAction and CanExecuteCommand.
        /// </summary>
        public ActionCommand MpkActionCommand
        {
            get
            {
                return new ActionCommand(MpkAction, CanExecuteCommand);
            }
        }

        /// <summary>
        /// Does nothing for an argument that is not a MultiProgrammableKey. A Speed key whose
        /// DlgState is Confirmed and whose CallId is not "0" requests an intercept of that call.
        /// Any other Speed key, and the Monitor, Pickup, Icom, Invalid, Blf and Busy categories,
        /// request a call to the key's Value. A category not listed here raises no event.
        /// </summary>
        private void MpkAction(object arg)
        {
            var mpk = arg as MultiProgrammableKey;
            if (mpk != null)
            {
                switch (mpk.Category)
                {
                    case core.Model.MpkType.Speed:
                        // The break inside this branch stops the intercept case from also raising
                        // MakeCallRequested below it.
                        if (mpk.DlgState == DialogState.Confirmed && mpk.CallId != "0")
                        {
                            InterceptCallRequested?.Invoke(this, new InterceptCallEventArgs(mpk.Value, mpk.CallId));
                            break;
                        }
                        MakeCallRequested?.Invoke(this, new MakeCallEventArgs(mpk.Value)); break;
                    case core.Model.MpkType.Monitor:
                    case core.Model.MpkType.Pickup:
                    case core.Model.MpkType.Icom:
                    case core.Model.MpkType.Invalid:
                    case core.Model.MpkType.Blf:
                    case core.Model.MpkType.Busy:
                        MakeCallRequested?.Invoke(this, new MakeCallEventArgs(mpk.Value)); break;
                }
            }
        }

        /// <summary>
        /// Any non-null parameter enables the command, so a null slot passed as the parameter
        /// cannot be executed.
        /// </summary>
        private bool CanExecuteCommand(object arg)
        {
            return arg != null;
        }

        /// <summary>
        /// When this handler is raised off the dispatcher thread, it posts a call to itself with
        /// the same arguments through BeginInvoke and returns at once. The posted call runs on the
        /// dispatcher thread, passes the check and refills the slots there, so the property
        /// notifications and the requery happen on that thread.
        /// </summary>
        public void OnConfigurationUpdated(object sender, Account account)
        {
            if (ServiceManager.Instance.Dispatcher.Thread != Thread.CurrentThread)
            {
                ServiceManager.Instance.Dispatcher.BeginInvoke(new Action(() =>
                {
                    OnConfigurationUpdated(sender, account);
                }));
                return;
            }
            UpdateAccountMpks(account);
        }
    }
}
