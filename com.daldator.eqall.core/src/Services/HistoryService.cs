/*
 * Keeps a list of finished calls for every account, both in memory and in one XML file per
 * account. Start reads each known account's file once and subscribes to the engine service's call
 * state event. OnCallStateChanged follows each engine call from its first non-final state to a
 * final one, then turns it into a record, appends it and rewrites that account's file.
 * ClearCallsItems and DeleteCallLog remove records and rewrite the file the same way, and each
 * change is announced through OnCallHistoryEvent. _records holds the records of all accounts
 * together and is also the lock for them and for file access; _calls has its own lock.
 */
using com.daldator.eqall.core.Enums;
using com.daldator.eqall.core.Events;
using com.daldator.eqall.core.Interfaces;
using com.daldator.eqall.core.Model;
using log4net;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;

namespace com.daldator.eqall.core.Services
{
    /// <summary>
    /// The call history: one record per finished call, kept per line in CallHistory_<AccountID>.xml
    /// under the storage path (the line's data folder is named after its current domain, which
    /// changes). Records are made from the engine's call state changes.
    /// </summary>
    public class HistoryService : IHistoryService
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(HistoryService));
        /// <summary>
        /// Shared by loading and saving; the XML root element is named CallHistory instead of the
        /// default name for a list.
        /// </summary>
        private static readonly XmlSerializer Serializer = new XmlSerializer(typeof(List<CallDetailRecord>), new XmlRootAttribute("CallHistory"));

        private readonly ServiceManagerBase _manager;
        /// <summary>
        /// Records of every account in one list; Save and ClearCallsItems pick out one account's
        /// records with Account.Equals.
        /// </summary>
        private readonly List<CallDetailRecord> _records = new List<CallDetailRecord>();
        /// <summary>
        /// AccountIDs whose file has been read or tried. The ID is marked before reading, so a
        /// missing or unreadable file is not tried again and records are not loaded twice.
        /// </summary>
        private readonly HashSet<string> _loadedAccounts = new HashSet<string>();
        // Calls in progress, by engine call: their direction, start and connect times.
        private readonly Dictionary<object, CallTrace> _calls = new Dictionary<object, CallTrace>();

        private class CallTrace
        {
            public bool Incoming;
            /// <summary>
            /// Set when the trace is created, which is at the first non-final state seen for the
            /// call.
            /// </summary>
            public DateTime Start = DateTime.Now;
            /// <summary>
            /// Time of the first Connected or StreamsRunning state; stays null for a call that
            /// never connects.
            /// </summary>
            public DateTime? Connected;
        }

        public event EventHandler ServiceStarted;
        public event EventHandler ServiceStopped;
        public event EventHandler<CDREventArgs> OnCallHistoryEvent;

        public HistoryService(ServiceManagerBase manager)
        {
            _manager = manager;
        }

        public IEnumerable<CallDetailRecord> AllCallsEvents
        {
            get
            {
                lock (_records)
                {
                    // A copy taken under the lock, so callers can enumerate it while new calls are
                    // being recorded.
                    return _records.ToList();
                }
            }
        }

        public bool IsStopped { get; private set; } = true;

        public bool Start()
        {
            IsStopped = false;
            foreach (var account in _manager.AccountService.GetAccountsList())
            {
                EnsureLoaded(account);
            }
            // Removing the handler first keeps a second Start from subscribing twice, which would
            // record every call twice.
            _manager.LinphoneService.CallStateChangedEvent -= OnCallStateChanged;
            _manager.LinphoneService.CallStateChangedEvent += OnCallStateChanged;
            ServiceStarted?.Invoke(this, EventArgs.Empty);
            return true;
        }

        public bool Stop()
        {
            IsStopped = true;
            _manager.LinphoneService.CallStateChangedEvent -= OnCallStateChanged;
            ServiceStopped?.Invoke(this, EventArgs.Empty);
            return true;
        }

        /// <summary>
        /// Removes the line's records of that state (all of them for CDRState.All) and raises Bulk.
        /// </summary>
        public void ClearCallsItems(Account account, CDRState state)
        {
            if (account == null)
                return;
            // Loading first puts the account's stored records in memory, so Save does not
            // overwrite the file with only part of them.
            EnsureLoaded(account);
            lock (_records)
            {
                _records.RemoveAll(r => account.Equals(r.Account) && (state == CDRState.All || r.Status == state));
                Save(account);
            }
            // The sender is null for a bulk change; the event carries the state that was cleared.
            OnCallHistoryEvent?.Invoke(null, new CDREventArgs(HistoryEventTypes.Bulk, state));
        }

        public void DeleteCallLog(string callGuid)
        {
            CallDetailRecord record;
            lock (_records)
            {
                // Only the first record with that CallGuid is removed.
                record = _records.FirstOrDefault(r => r.CallGuid == callGuid);
                if (record == null)
                    return;
                _records.Remove(record);
                Save(record.Account);
            }
            OnCallHistoryEvent?.Invoke(record, new CDREventArgs(HistoryEventTypes.Delete, record.Status));
        }

        /// <summary>
        /// Follows each call from its first state to its end and then records it: answered when
        /// it connected, otherwise missed (incoming), failed (error or refused) or attempted (outgoing).
        /// </summary>
        private void OnCallStateChanged(Call call)
        {
            // Calls without an account produce no record.
            if (call?.Account == null)
                return;
            // Keyed by the engine call when there is one, else by the program call object itself.
            object key = (object)call.NativeCall ?? call;
            CallTrace trace;
            lock (_calls)
            {
                if (!_calls.TryGetValue(key, out trace))
                {
                    // A final state for a call that is not being traced, such as one that began
                    // before Start, is dropped.
                    if (IsFinal(call.CallState))
                        return;
                    trace = new CallTrace
                    {
                        Incoming = call.CallState == CallState.IncomingReceived || call.CallState == CallState.InProgress
                                   || call.CallState == CallState.IncomingReferred
                    };
                    _calls[key] = trace;
                }
                // Only the first connect counts, so a later StreamsRunning after a resume does not
                // shorten the duration.
                if ((call.CallState == CallState.Connected || call.CallState == CallState.StreamsRunning) && trace.Connected == null)
                {
                    trace.Connected = DateTime.Now;
                }
                if (!IsFinal(call.CallState))
                    return;
                _calls.Remove(key);
            }

            string username = call.Remote?.Username ?? string.Empty;
            string displayName = call.Remote?.DisplayName;
            var record = new CallDetailRecord(call.Account, username, string.IsNullOrEmpty(displayName) ? username : displayName)
            {
                StartTime = trace.Start,
                EndTime = DateTime.Now
            };
            if (trace.Connected != null)
            {
                record.Status = CDRState.Answered;
                // Whole seconds from connect to end, truncated: connected at 10:00:00.4 and ended
                // at 10:01:05.9 gives 65.5, stored as 65.
                record.Duration = (int)(record.EndTime - trace.Connected.Value).TotalSeconds;
            }
            else if (trace.Incoming)
            {
                record.Status = CDRState.Unanswered;
            }
            else
            {
                // An outgoing call that never connected: a normal End becomes Attempted; Error or
                // Declined becomes Failed.
                record.Status = call.CallState == CallState.End ? CDRState.Attempted : CDRState.Failed;
            }
            // Loaded before adding, for the same reason as in ClearCallsItems.
            EnsureLoaded(call.Account);
            lock (_records)
            {
                _records.Add(record);
                Save(call.Account);
            }
            LOG.Info($"[{call.Account.RegistrationUser}] Call with {username} recorded as {record.Status}");
            OnCallHistoryEvent?.Invoke(record, new CDREventArgs(HistoryEventTypes.Add, record.Status));
        }

        private static bool IsFinal(CallState state)
        {
            return state == CallState.End || state == CallState.Error || state == CallState.Declined;
        }

        private void EnsureLoaded(Account account)
        {
            lock (_records)
            {
                // HashSet.Add returns false for an AccountID that has already been seen.
                if (!_loadedAccounts.Add(account.AccountID))
                    return;
                string path = FilePath(account);
                if (!File.Exists(path))
                    return;
                try
                {
                    using (var reader = new StreamReader(path))
                    {
                        var records = (List<CallDetailRecord>)Serializer.Deserialize(reader);
                        // Each loaded record is tied to this Account instance, so the
                        // Account.Equals filters in Save and ClearCallsItems match it.
                        records.ForEach(r => r.Account = account);
                        _records.AddRange(records);
                    }
                }
                catch (Exception ex)
                {
                    // The account stays marked as loaded after the error, so its file is not read
                    // again.
                    LOG.Error($"Failed to read call history {path}: {ex.Message}");
                }
            }
        }

        private string FilePath(Account account)
        {
            // Each character that is not allowed in a file name becomes an underscore: AccountID
            // "x/y" gives CallHistory_x_y.xml.
            string name = string.Join("_", account.AccountID.Split(Path.GetInvalidFileNameChars()));
            return _manager.BuildStoragePath("CallHistory_" + name + ".xml");
        }

        // Called under the records lock.
        private void Save(Account account)
        {
            // The whole file is rewritten, holding this account's records only.
            string path = FilePath(account);
            try
            {
                using (var writer = new StreamWriter(path))
                {
                    Serializer.Serialize(writer, _records.Where(r => account.Equals(r.Account)).ToList());
                }
            }
            catch (Exception ex)
            {
                // Write errors are only logged; the records stay in memory.
                LOG.Error($"Failed to save call history {path}: {ex.Message}");
            }
        }
    }
}
