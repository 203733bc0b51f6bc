/*
 * Keeps the lines in an in-memory list mirrored to Accounts.xml. Start reloads the file, Save
 * writes the whole list back, and DeleteAccount and ClearAccounts drop lines. Beside the list,
 * _savedActivity records each line's enabled flag at the last load or save. Save compares against
 * it to report lines that were switched on or off. Every access to the list and the file happens
 * under a lock on _accounts, and activity events are raised after that lock is released.
 */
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
    /// The stored lines, kept in Accounts.xml under the storage path.
    /// </summary>
    public class AccountService : IAccountService
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(AccountService));
        private const string FileName = "Accounts.xml";
        /// <summary>
        /// Built once and shared; the file's root element is Accounts, wrapping one element per
        /// line.
        /// </summary>
        private static readonly XmlSerializer Serializer = new XmlSerializer(typeof(List<Account>), new XmlRootAttribute("Accounts"));

        private readonly ServiceManagerBase _manager;
        private readonly List<Account> _accounts = new List<Account>();
        // The IsEnabled state of each line as last loaded or saved, by AccountID.
        private readonly Dictionary<string, bool> _savedActivity = new Dictionary<string, bool>();

        public event EventHandler ServiceStarted;
        public event EventHandler ServiceStopped;
        public event EventHandler<bool> OnAccountActivityChanged;

        public AccountService(ServiceManagerBase manager)
        {
            _manager = manager;
        }

        /// <summary>
        /// Worked out on each use from the manager's storage location.
        /// </summary>
        private string FilePath => _manager.BuildStoragePath(FileName);

        public bool IsStopped { get; private set; } = true;

        public bool Start()
        {
            // Starting reads the file again, discarding any unsaved changes in memory.
            IsStopped = false;
            Load();
            ServiceStarted?.Invoke(this, EventArgs.Empty);
            return true;
        }

        public bool Stop()
        {
            IsStopped = true;
            ServiceStopped?.Invoke(this, EventArgs.Empty);
            return true;
        }

        public Account FindAccount(string accountId)
        {
            lock (_accounts)
            {
                // Exact, case-sensitive id match; null when no line has that id.
                return _accounts.FirstOrDefault(a => a.AccountID == accountId);
            }
        }

        public List<Account> GetAccountsList()
        {
            lock (_accounts)
            {
                // A copy of the list; the Account objects themselves are shared with the service.
                return new List<Account>(_accounts);
            }
        }

        public IEnumerable<Account> GetEnabledAccounts()
        {
            lock (_accounts)
            {
                // Materialized under the lock, so the caller enumerates a fixed snapshot.
                return _accounts.Where(a => a.IsEnabled).ToList();
            }
        }

        public void DeleteAccount(Account account, bool save)
        {
            if (account == null)
                return;
            lock (_accounts)
            {
                // Matches by AccountID, so a different object for the same line, or duplicates,
                // are removed too.
                _accounts.RemoveAll(a => a.AccountID == account.AccountID);
                // Forgetting the saved flag means a line later re-added under the same id is only
                // recorded, not reported, by its first Save.
                _savedActivity.Remove(account.AccountID);
            }
            if (save)
            {
                Save();
            }
        }

        /// <summary>
        /// Writes all lines, then raises OnAccountActivityChanged for each line that was enabled
        /// or disabled since the last load or save.
        /// </summary>
        public void Save()
        {
            var changed = new List<Account>();
            lock (_accounts)
            {
                try
                {
                    // Overwrites the whole file with the current list.
                    using (var writer = new StreamWriter(FilePath))
                    {
                        Serializer.Serialize(writer, _accounts);
                    }
                }
                catch (Exception ex)
                {
                    LOG.Error($"Failed to save accounts to {FilePath}: {ex.Message}");
                    // Returns before the saved flags are updated, so pending enable changes are
                    // still reported by the next Save that succeeds.
                    return;
                }
                foreach (var account in _accounts)
                {
                    bool wasEnabled;
                    // A line missing from the map is new, so it is recorded without an event.
                    // Example: a line loaded enabled and then disabled gives true != false, so the
                    // event fires with false, and the stored flag becomes false.
                    if (_savedActivity.TryGetValue(account.AccountID, out wasEnabled) && wasEnabled != account.IsEnabled)
                    {
                        changed.Add(account);
                    }
                    _savedActivity[account.AccountID] = account.IsEnabled;
                }
            }
            foreach (var account in changed)
            {
                // The account itself is the sender, and the new enabled state is the argument.
                OnAccountActivityChanged?.Invoke(account, account.IsEnabled);
            }
        }

        /// <summary>
        /// Forgets every line and deletes the file.
        /// </summary>
        public void ClearAccounts()
        {
            lock (_accounts)
            {
                _accounts.Clear();
                _savedActivity.Clear();
                try
                {
                    // File.Delete does not throw when the file is absent; other errors are only
                    // logged.
                    File.Delete(FilePath);
                }
                catch (Exception ex)
                {
                    LOG.Error($"Failed to delete {FilePath}: {ex.Message}");
                }
            }
        }

        private void Load()
        {
            lock (_accounts)
            {
                // Clearing first means a missing or unreadable file leaves no lines rather than
                // stale ones.
                _accounts.Clear();
                _savedActivity.Clear();
                if (!File.Exists(FilePath))
                {
                    LOG.Info($"No lines stored in {FilePath}");
                    return;
                }
                try
                {
                    using (var reader = new StreamReader(FilePath))
                    {
                        // AddRange runs only after deserializing succeeds, so a broken file adds
                        // nothing.
                        _accounts.AddRange((List<Account>)Serializer.Deserialize(reader));
                    }
                }
                catch (Exception ex)
                {
                    LOG.Error($"Failed to read lines from {FilePath}: {ex.Message}");
                }
                foreach (var account in _accounts)
                {
                    // Sets the baseline that Save compares against.
                    _savedActivity[account.AccountID] = account.IsEnabled;
                }
                LOG.Info($"{_accounts.Count} line(s) loaded from {FilePath}");
            }
        }
    }
}
