/*
 * Keeps the call history list for one account: LoadCallEvents takes the 100 newest call records
 * from the history service, wraps each in a CallItemCtrl, and shows them through a collection view
 * sorted newest-first and filtered by list type and search text. History-service events and
 * contact events then keep the list in step, and history work is moved onto the dispatcher thread
 * first. An unseen missed call is an unanswered call that ended after the account's
 * LastMissedSeenDate; loading, adding and removing keep that count and raise
 * MissedCallsCountChanged. Live updates start only after SubscribeForEvents, which needs the
 * services passed to the two-argument constructor.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Windows.Data;
using System.Windows.Threading;
using com.daldator.eqall.core.Enums;
using com.daldator.eqall.core.Events;
using com.daldator.eqall.core.Extensions;
using com.daldator.eqall.core.Interfaces;
using com.daldator.eqall.core.Model;
using com.daldator.eqall.core.Utilities;
using com.daldator.eqall.windows.Args;
using com.daldator.eqall.windows.CustomControls.Recents;
using com.daldator.eqall.windows.Enums;
using com.daldator.eqall.windows.Interfaces;
using com.daldator.eqall.windows.Services;

namespace com.daldator.eqall.windows.ViewModel
{
    public class CallHistoryViewModel : ViewModelBase, ISubscribeEvents
    {
        /// <summary>
        /// Default view over the Calls collection; it sorts by Model.SortDate descending and asks
        /// FilterEventsList about each item.
        /// </summary>
        private ICollectionView _callsListView;
        private string _eventSearchCriteria = String.Empty;
        private readonly IHistoryService _historyService;
        private MyObservableCollection<CallItemCtrl> _callHistoryList;
        private CallItemCtrl _selectedCallEvent;
        /// <summary>
        /// Load, add and remove change this field directly, so they announce changes through
        /// MissedCallsCountChanged; only the UnseenMissedCallsCount setter raises a property
        /// change.
        /// </summary>
        private int _unseenMissedCallsCount;
        private HistoryType _callsListType;
        private string _noCallsNotification;
        private bool _showNoCallsNotification;
        private readonly ContactsViewModel _contactsViewModel;
        private bool _dataLoadCompleted;
        /// <summary>
        /// While true, FilterEventsList passes every item; LoadCallEvents sets it for the duration
        /// of a reload.
        /// </summary>
        private bool _disableFiltering;
        private bool _isSearchFocused;

        public event EventHandler MissedCallsCountChanged;
        public event EventHandler<AddContactEventArgs> NewContactAdded;
        public event EventHandler<StartChatEventArgs> StartChatRequested;
        public event EventHandler<MakeCallEventArgs> MakeCallRequested;

        public CallHistoryViewModel()
        {
            UnseenMissedCallsCount = 0;
            _callHistoryList = new MyObservableCollection<CallItemCtrl>();
            // The view is bound to this exact collection instance, so assigning a new list through
            // the Calls setter later does not change what the view shows.
            _callsListView = CollectionViewSource.GetDefaultView(Calls);
            _callsListView.SortDescriptions.Add(new SortDescription("Model.SortDate", ListSortDirection.Descending));

			_callsListView.Filter = FilterEventsList;
			ShowNoCallsNotification = true;
		}

	    public CallHistoryViewModel(IHistoryService historyService, ContactsViewModel contactsVm)
	        : this()
	    {
	        _historyService = historyService;
	        _contactsViewModel = contactsVm;
	        // Goes through the CallsListType setter, which refreshes the view and sets
	        // NoCallsNotification to "No call records found".
	        CallsListType = HistoryType.All;
	    }

		/// <summary>
		/// Unlinks the deleted contact from every call item that refers to it; the view is
		/// refreshed only if at least one item matched.
		/// </summary>
		private void ContactDeleted(object sender, ContactViewModel e)
	    {
		    Boolean viewNeedsRefreshing = false;
		    lock (Calls)
		    {
			    foreach (CallItemCtrl callItem in Calls)
			    {
				    // Delete from contact ids because the contact have been deleted
				    if (e.CompareTo(callItem.Model.ContactModel) == 0)
				    {
					    callItem.Model.SetContactModel(null);
					    viewNeedsRefreshing = true;
				    }
			    }
		    }

            if (viewNeedsRefreshing)
			    CallsListView.Refresh();
	    }

	    /// <summary>
	    /// Copies the updated contact's name and avatar into each matching call item and uses the
	    /// contact name as the item's display name.
	    /// </summary>
	    private void ContactUpdated(object sender, ContactViewModel e)
	    {
		    Boolean viewNeedsRefreshing = false;
		    lock (Calls)
		    {
				foreach (CallItemCtrl callItem in Calls)
				{
					//Update the contact because the contact have been updated
					if (e.CompareTo(callItem.Model.ContactModel) == 0)
					{
						callItem.Model.ContactModel.ContactUI = e.ContactUI;
						callItem.Model.ContactModel.Avatar = e.Avatar;
						callItem.Model.DisplayName = e.ContactUI;
						viewNeedsRefreshing = true;
					}
				}
		    }

            if (viewNeedsRefreshing)
			    CallsListView.Refresh();
	    }

	    /// <summary>
	    /// Links the new contact to call items whose Username equals one of its phone numbers by
	    /// exact string comparison; no trimming is applied here.
	    /// </summary>
	    private void ContactAdded(object sender, ContactViewModel e)
	    {
		    Boolean viewNeedsRefreshing = false;
		    lock (Calls)
		    {
				foreach (CallItemCtrl callItem in Calls)
				{
				    if (e.CompareTo(callItem.Model.ContactModel) != 0)
				    {
				        foreach (PhoneNumberViewModel phoneNumber in e.Numbers)
				        {
				            if (phoneNumber.PhoneNumber.Equals(callItem.Model.Username))
				            {
				                callItem.Model.SetContactModel(e);
				                viewNeedsRefreshing = true;
				            }
				        }
				    }
				}
		    }

            if (viewNeedsRefreshing)
			    CallsListView.Refresh();
	    }

        /// <summary>
        /// Safe to call from any thread: off the dispatcher thread it queues itself there and
        /// returns at once, so the reload then happens later.
        /// </summary>
        public void LoadCallEvents(Account account)
        {
            if (ServiceManager.Instance.Dispatcher.Thread != Thread.CurrentThread)
            {
                ServiceManager.Instance.Dispatcher.BeginInvoke((Action)delegate
                {
                    LoadCallEvents(account);
                });
                return;
            }

            DataLoadCompleted = false;
            _disableFiltering = true;
            lock (Calls)
            {
                UnseenMissedCallsCount = 0;

                // A null account empties the list and reports a zero count, and returns before
                // DataLoadCompleted is set back to true; filtering is switched on again.
                if (account == null)
                {
                    _disableFiltering = false;
                    Calls.Clear();
                    MissedCallsCountChanged?.Invoke(this, EventArgs.Empty);
                    return;
                }

                // Keeps only records whose Account equals the given account, newest StartTime
                // first.
                var callHistoryFiltered = _historyService.AllCallsEvents
                    .Where(call => account.Equals(call?.Account))
                    .OrderByDescending(call => call.StartTime);

                var callsViewModelList = new List<CallItemCtrl>();
                // Only the first 100 records are loaded, so older calls are neither shown nor
                // counted as unseen missed calls.
                foreach (var callEvent in callHistoryFiltered.Take(100))
                {
                    var trimmedUserName = Tools.TrimUsername(callEvent.Username, "");

                    // Set only while empty, so with newest-first order it takes the most recent
                    // attempted or answered call; a value left from an earlier load is kept.
                    if (string.IsNullOrEmpty(LastDialedNumber))
                    {
                        if (callEvent.Status == CDRState.Attempted || callEvent.Status == CDRState.Answered)
                        {
                            LastDialedNumber = trimmedUserName;
                        }
                    }

                    var contactViewModel = _contactsViewModel.GetContact(trimmedUserName);
                    var item = new CallEventViewModel(callEvent);

					item.SetContactModel(contactViewModel);
					item.AddMakeCallMethod(MakeCallRequested);
                    item.AddStartChatMethod(StartChatRequested);
                    item.AddContactAddMethod(NewContactAdded);
                    callsViewModelList.Add(new CallItemCtrl(item));

                    // An unanswered call if EndTime is outside the LastMissedSeen data. It is assumed that all calls have StartTime before EndTime
                    if (callEvent.Status == CDRState.Unanswered && DateTime.Compare(callEvent.EndTime, callEvent.Account.LastMissedSeenDate) > 0)
                    {
                        _unseenMissedCallsCount++;
                    }
                }

                MissedCallsCountChanged?.Invoke(null, EventArgs.Empty);

                //enqueue the new collections instead of adding them one by one
                Calls.ReplaceRange(callsViewModelList);
            }
            DataLoadCompleted = true;
            _disableFiltering = false;
        }

        /// <summary>
        /// Handles history-service events; the record, if any, arrives as the sender.
        /// </summary>
        private void CallHistoryEventChanged(object sender, CDREventArgs e)
        {
            if (ServiceManager.Instance.Dispatcher.Thread != Thread.CurrentThread)
            {
                ServiceManager.Instance.Dispatcher.BeginInvoke((Action)delegate
                {
                    CallHistoryEventChanged(sender, e);
                });
                return;
            }

            var newEvent = sender as CallDetailRecord;

			switch (e.historyEventType)
			{
				case HistoryEventTypes.Add:
					AddNewCallEvent(newEvent, true);
					break;

				case HistoryEventTypes.Changed:
					// A changed record triggers a full reload for App.DefaultAccount instead of
					// updating one item.
					LoadCallEvents(App.DefaultAccount);
					CallsListView.Refresh();
					break;

				case HistoryEventTypes.Bulk:
					// Bulk removal clears items with the given status and resets the missed count
					// and LastDialedNumber.
					RemoveCallEvents(e.Status);
                    UnseenMissedCallsCount = 0;
                    LastDialedNumber = String.Empty;
                    break;

				case HistoryEventTypes.Delete:
					RemoveCallEvent(newEvent, true);
					break;
			}

			// Recomputed after every event from the filtered view, so it reflects what is visible,
			// not the raw list.
			ShowNoCallsNotification = CallsListView.IsEmpty;
		}

	    /// <summary>
	    /// Appends one item without the 100-item limit; the view's sort puts it in date order once
	    /// refreshed.
	    /// </summary>
	    private void AddNewCallEvent(CallDetailRecord callEvent, Boolean refreshNow = false)
	    {
			string trimmedUserName = Tools.TrimUsername(callEvent.Username, "");
		    var contactViewModel = _contactsViewModel.GetContact(trimmedUserName);

		    lock (Calls)
		    {
		        var item = new CallEventViewModel(callEvent);
		        item.SetContactModel(contactViewModel);
                item.AddMakeCallMethod(MakeCallRequested);
                item.AddStartChatMethod(StartChatRequested);
                item.AddContactAddMethod(NewContactAdded);
                Calls.Add(new CallItemCtrl(item));

                if (callEvent.Status == CDRState.Unanswered && DateTime.Compare(callEvent.EndTime, callEvent.Account.LastMissedSeenDate) > 0)
                {
                    _unseenMissedCallsCount++;
                    MissedCallsCountChanged?.Invoke(callEvent, EventArgs.Empty);
                }
            }

			if (refreshNow)
				CallsListView.Refresh();
	    }

	    private object FindCallEvent(CallDetailRecord callEvent)
	    {
		    lock (Calls)
		    {
				foreach (CallItemCtrl item in Calls)
				{
					if (item.Model.CallEvent.Equals(callEvent))
						return callEvent;
				}
		    }

		    return null;
	    }

	    /// <summary>
	    /// After each removal the foreach starts over, because changing a collection while
	    /// enumerating it breaks the enumerator; with three matching items this makes four passes,
	    /// the last finding nothing.
	    /// </summary>
	    private void RemoveCallEvents(CDRState status)
	    {
		    if (status == CDRState.All)
		    {
			    Calls.Clear();
		    }
            else
            {
                bool found;
                do
                {
                    found = false;
                    foreach (CallItemCtrl item in Calls)
                    {
                        if (item.Model.CallEvent.Status == status)
                        {
                            Calls.Remove(item);
                            found = true;
                            break;
                        }
                    }
                } while (found);
            }

            CallsListView.Refresh();
        }

	    /// <summary>
	    /// Removes the first item holding an equal record, detaches its NewContactAdded handler,
	    /// and stops right after the removal so enumeration does not continue over the changed
	    /// collection.
	    /// </summary>
	    private void RemoveCallEvent(CallDetailRecord callEvent, Boolean refresh)
	    {
		    lock (Calls)
		    {
				foreach (CallItemCtrl item in Calls)
				{
					if (item.Model.CallEvent.Equals(callEvent))
					{
						item.Model.RemoveContactAddMethod(NewContactAdded);
						Calls.Remove(item);

						// Only an unseen missed call lowers the count, and only while above zero.
						if (item.Model.CallEvent.Status == CDRState.Unanswered && DateTime.Compare(item.Model.CallEvent.EndTime, item.Model.CallEvent.Account.LastMissedSeenDate) > 0 && _unseenMissedCallsCount > 0)
                        {
							_unseenMissedCallsCount--;
							MissedCallsCountChanged?.Invoke(null, EventArgs.Empty);
						}

						if (refresh)
                            CallsListView.Refresh();

						break;
					}
				}
		    }
	    }

        /// <summary>
        /// Missed lists admit only Unanswered calls; a non-blank search then further requires a
        /// match. Example: type Missed, search "Ann" keeps unanswered calls whose username or
        /// display name contains "ann" in any case.
        /// </summary>
        public Boolean FilterEventsList(object item)
		{
			if (_disableFiltering)
				return true;

		    var eventItemCtrl = item as CallItemCtrl;

			if (eventItemCtrl != null)
            {
                if (eventItemCtrl?.Model == null)
                    return true;

				if (CallsListType == HistoryType.Missed)
				{
					if (eventItemCtrl.Model.CallEvent.Status != CDRState.Unanswered)
						return false;

					if (EventSearchCriteria.NotBlank())
						return FilterEvent(eventItemCtrl.Model, EventSearchCriteria.ToLower());

					return true;
				}

			    return !EventSearchCriteria.NotBlank() || FilterEvent(eventItemCtrl.Model, EventSearchCriteria.ToLower());
			}

			return false;
		}

		/// <summary>
		/// The caller already lowercases the filter, so both sides compare in lower case.
		/// </summary>
		private Boolean FilterEvent(CallEventViewModel model, String filter)
		{
			return model.CallEvent.Username.ToLower().Contains(filter) || model.CallEvent.DisplayName.ToLower().Contains(filter);
		}

		public ICollectionView CallsListView
		{
			get { return _callsListView; }
            private set
            {
                if (value == _callsListView) return;
                _callsListView = value;
                OnPropertyChanged("CallsListView");
            }
		}

	    public String NoCallsNotification
	    {
	        get { return _noCallsNotification; }
	        set
	        {
	            _noCallsNotification = value;
                OnPropertyChanged("NoCallsNotification");
	        }
	    }

	    public Boolean ShowNoCallsNotification
	    {
	        get { return _showNoCallsNotification; }
	        set
	        {
	            _showNoCallsNotification = value;
                OnPropertyChanged("ShowNoCallsNotification");
                OnPropertyChanged("AllowClearRecents");
                OnPropertyChanged("AllowClearSelectedRecents");
            }
	    }

		public String DeleteAllHeader
		{
			get
			{
				if (CallsListType == HistoryType.Missed)
					return "Delete all missed call records";

				return "Delete all call records";
			}
		}

		/// <summary>
		/// The All list clears every state; any other list type clears only Unanswered records.
		/// </summary>
		public void ExecuteClearAllAction()
		{
			_historyService.ClearCallsItems(App.DefaultAccount, CallsListType == HistoryType.All ? CDRState.All : CDRState.Unanswered);
		}

		/// <summary>
		/// Removes visible items one at a time, restarting the view enumeration after each removal;
		/// every removal also deletes the stored log, and the view is refreshed once at the end.
		/// </summary>
		public void ExecuteClearFilteredAction()
		{
			while (!CallsListView.IsEmpty)
			{
				foreach (var obj in CallsListView)
				{
					var item = obj as CallItemCtrl;
					if (item != null)
					{
						RemoveCallItem(item.Model, false);
						break;
					}
					return;
				}
			}

			CallsListView.Refresh();
		}

	    /// <summary>
	    /// Change notifications for both flags come from the ShowNoCallsNotification setter and
	    /// UpdateNotifications.
	    /// </summary>
	    public Boolean AllowClearRecents => Calls.Count > 0;

	    public Boolean AllowClearSelectedRecents =>
	        EventSearchCriteria.NotBlank() && Calls.Count > 0;

	    public Boolean DataLoadCompleted
		{
			get { return _dataLoadCompleted; }
			set
			{
				_dataLoadCompleted = value;
				OnPropertyChanged("DataLoadCompleted");
			}
		}

	    public MyObservableCollection<CallItemCtrl> Calls
	    {
	        get { return _callHistoryList; }
	        set { _callHistoryList = value; }
	    }

	    /// <summary>
	    /// Refreshing reruns FilterEventsList on every item with the new text.
	    /// </summary>
	    public String EventSearchCriteria
	    {
	        get { return _eventSearchCriteria; }
	        set
	        {
	            _eventSearchCriteria = value;
				CallsListView.Refresh();
				OnPropertyChanged("AllowClearSelectedRecents");
			}
	    }

		public CallItemCtrl SelectedCallEventCtrl
	    {
			get { return _selectedCallEvent; }
			set
		    {
				_selectedCallEvent = value;
				OnPropertyChanged("SelectedCallEventCtrl");
			}
		}

	    public HistoryType CallsListType
	    {
	        get { return _callsListType; }
	        set
	        {
	            _callsListType = value;
	            // The refresh runs before IsEmpty is read below, so the empty flag matches the new
	            // filter.
	            CallsListView.Refresh();

	            if (value == HistoryType.Missed)
	                NoCallsNotification = "No missed call records found";
                else
					NoCallsNotification = "No call records found";

			OnPropertyChanged("CallsListType");
	            OnPropertyChanged("DeleteAllHeader");
	            ShowNoCallsNotification = CallsListView.IsEmpty;
	        }
	    }

		public int UnseenMissedCallsCount
		{
			get { return _unseenMissedCallsCount; }
			private set
			{
				_unseenMissedCallsCount = value;
				OnPropertyChanged("UnseenMissedCallsCount");
			}
		}

	    public String LastDialedNumber { get; set; }

	    /// <summary>
	    /// Marks all missed calls as seen now: the date in local time, the epoch value from UTC,
	    /// then saves accounts; later removals compare against this new date.
	    /// </summary>
	    public void ResetLastMissedCallTime()
		{
			if (App.DefaultAccount != null)
			{
				App.DefaultAccount.LastMissedSeenDate = DateTime.Now;
				App.DefaultAccount.LastMissedSeen = Tools.ToEpoch(DateTime.UtcNow, DateTimeKind.Utc);
				ServiceManager.Instance.AccountService.Save();
			}

			UnseenMissedCallsCount = 0;
		}

	    internal void RemoveCallItem(CallEventViewModel historyItemVM, Boolean refresh)
	    {
		    // The GUID is read before the item is removed from the list.
		    var callGuid = historyItemVM.CallEvent.CallGuid;

		    RemoveCallEvent(historyItemVM.CallEvent, refresh);
		    ServiceManager.Instance.HistoryService.DeleteCallLog(callGuid);
	    }

        /// <summary>
        /// Must be paired with UnsubscribeEvents, which detaches the same four handlers.
        /// </summary>
        public void SubscribeForEvents()
        {
	        _contactsViewModel.ContactViewModelAdded += ContactAdded;
            _contactsViewModel.ContactViewModelUpdated += ContactUpdated;
            _contactsViewModel.ContactViewModelDeleted += ContactDeleted;
            _historyService.OnCallHistoryEvent += CallHistoryEventChanged;
        }

        public void UnsubscribeEvents()
        {
            _contactsViewModel.ContactViewModelAdded -= ContactAdded;
            _contactsViewModel.ContactViewModelUpdated -= ContactUpdated;
            _contactsViewModel.ContactViewModelDeleted -= ContactDeleted;
            _historyService.OnCallHistoryEvent -= CallHistoryEventChanged;
        }

        /// <summary>
        /// Setting the same value again first raises a change with false, then with the value, so a
        /// binding sees a change and focus is reapplied each time true is set.
        /// </summary>
        public Boolean IsSearchTextFocused
	    {
	        get { return _isSearchFocused; }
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

	    /// <summary>
	    /// Re-announces the empty and clear flags, requests search focus and lets each item refresh
	    /// its own notifications.
	    /// </summary>
	    public void UpdateNotifications()
	    {
	        ShowNoCallsNotification = CallsListView.IsEmpty;
	        IsSearchTextFocused = true;

	        OnPropertyChanged("AllowClearRecents");
	        OnPropertyChanged("AllowClearSelectedRecents");

	        lock (Calls)
	        {
	            foreach (var item in Calls)
	                item.Model.RefreshNotifications();
	        }
	    }
    }
}
