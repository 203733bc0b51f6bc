/*
 * Coordinates the Windows client's background services through one lazily created instance. It
 * builds the configuration, contacts, chat, history, sound, account and Linphone services on first
 * use, wires their start and stop events, and keeps an AccountRegistrator for each account it is
 * given. Startup runs as a chain of handlers: Initialize hooks the events, Start starts
 * configuration and sound, the configuration handler starts LinphoneService, and the Linphone
 * handler starts AccountService and picks media devices. The accounts handler then builds
 * registrators, schedules registration and starts history and chat. Dialog, presence, publish and
 * subscription events from LinphoneService are routed to the matching account or registrator, with
 * UI-facing updates queued on the WPF dispatcher. The class also resolves storage folders, places,
 * transfers and intercepts calls, and downloads phonebooks and provisioning data.
 */
using com.daldator.eqall.core.Enums;
using com.daldator.eqall.core.Events;
using com.daldator.eqall.core.Extensions;
using com.daldator.eqall.core.Interfaces;
using com.daldator.eqall.core.linphone;
using com.daldator.eqall.core.Model;
using com.daldator.eqall.core.Model.Configuration;
using com.daldator.eqall.core.Services;
using com.daldator.eqall.core.Utilities;
using com.daldator.eqall.windows.Args;
using com.daldator.eqall.windows.Model;
using com.daldator.eqall.windows.Utilities;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace com.daldator.eqall.windows.Services
{
    /// <summary>
    /// The constructor is private, so code outside the class reaches the manager only through
    /// Instance. Each Stopped flag starts true and stays true until the matching started handler
    /// clears it.
    /// </summary>
    internal class ServiceManager : ServiceManagerBase
    {
        /// <summary>
        /// Backing fields for the three lazily built folder paths; each is null until its getter
        /// first runs, then holds the combined path for the life of the instance.
        /// </summary>
        private string _applicationDataPath;
        private string _contactsPicturePath;
        private string _recordedFilesPath;
        /// <summary>
        /// Created on the first read of Instance and returned on every later read.
        /// </summary>
        private static ServiceManager _singleton;
        /// <summary>
        /// Lazily created services: each property below builds its service once, passing this
        /// manager to its constructor, and returns the same object on later reads.
        /// </summary>
        private IConfigurationService _configurationService;
        private IContactsService _contactService;
        private IChatService _chatService;
        private IHistoryService _historyService;
        private ISoundService _soundService;
        private IAccountService _accountService;
        private ILinphoneService _linphoneService;
        /// <summary>
        /// Filled when the account service starts or AddAccountRegistrator runs, shrunk by
        /// AccountRemoved and emptied by Stop; the getter hands out the list object itself.
        /// </summary>
        public List<AccountRegistrator> AccountRegistratorList
        {
            get;
        }
        /// <summary>
        /// Last network state read from LinphoneService, taken when the account service starts and
        /// on each connectivity event, and passed to every new registrator through
        /// NetworkStateChanged.
        /// </summary>
        public bool NetworkReachable
        {
            get;
            private set;
        }
        public static ServiceManager Instance => _singleton ?? (_singleton = new ServiceManager());

        public string ApplicationDataPath
        {
            get
            {
                // Built once from the local application data folder plus a vendor folder and an
                // application folder. Directory.CreateDirectory creates the whole chain in one
                // call and does nothing if it already exists. Later reads return the cached string
                // without checking that the folder is still there.
                if (_applicationDataPath == null)
                {
                    var appDataPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                    _applicationDataPath = Path.Combine(appDataPath, "Daldator Technologies");
                    _applicationDataPath = Path.Combine(_applicationDataPath, "eQall");
                    Directory.CreateDirectory(_applicationDataPath);
                }
                return _applicationDataPath;
            }
        }

        public override string ContactsPicturesPath
        {
            get
            {
                // Cache\Contacts under ApplicationDataPath; both levels are created on the first
                // read only.
                if (_contactsPicturePath == null)
                {
                    _contactsPicturePath = Path.Combine(this.ApplicationDataPath, @"Cache\Contacts");
                    Directory.CreateDirectory(_contactsPicturePath);
                }
                return _contactsPicturePath;
            }
        }

        public override string CallRecordingsPath
        {
            get
            {
                // Recordings folder under ApplicationDataPath, created on the first read and
                // cached like the other paths.
                if (_recordedFilesPath == null)
                {
                    _recordedFilesPath = Path.Combine(this.ApplicationDataPath, "Recordings");
                    Directory.CreateDirectory(_recordedFilesPath);
                }
                return _recordedFilesPath;
            }
        }

        /// <summary>
        /// Empties the application data folder but keeps the folder itself: top-level files are
        /// deleted one by one, then each subdirectory recursively, so contact pictures and
        /// recordings go as well. A file or directory that fails to delete is logged and skipped so
        /// the rest are still tried. The cached path fields are not reset, so ContactsPicturesPath
        /// and CallRecordingsPath keep returning their old strings and do not recreate the folders.
        /// </summary>
        public void ClearApplicationData()
        {
            try
            {
                DirectoryInfo dirInfo = new DirectoryInfo(ApplicationDataPath);
                // Get files 
                var fileInfo = dirInfo.GetFiles();
                foreach (FileInfo file in fileInfo)
                {
                    try
                    {
                        file.Delete();
                    }
                    catch (Exception ex)
                    {
                        LOG.Debug($"{nameof(ServiceManager)}.{nameof(ClearApplicationData)}: Unable to delete file. Details: {ex.Message}");
                    }
                }
                // Get dir
                var dirInfos = dirInfo.GetDirectories();
                foreach (DirectoryInfo dir in dirInfos)
                {
                    try
                    {
                        dir.Delete(true);
                    }
                    catch (Exception ex)
                    {
                        LOG.Debug($"{nameof(ServiceManager)}.{nameof(ClearApplicationData)}: Unable to delete directory. Details: {ex.Message}");
                    }
                }
            }
            catch (Exception ex1)
            {
                LOG.Debug($"{nameof(ServiceManager)}.{nameof(ClearApplicationData)}: Excaption while clearing all files. Details: {ex1.Message}");
            }
        }

        /// <summary>
        /// Joins folder onto ApplicationDataPath without creating it. If Path.Combine throws, for
        /// example on a null folder, the process's current directory is returned in place of a data
        /// path.
        /// </summary>
        public override string BuildStoragePath(string folder)
        {
            try
            {
                return Path.Combine(this.ApplicationDataPath, folder);
            }
            catch
            { }
            return System.Environment.CurrentDirectory;
        }

        /// <summary>
        /// Gives each account its own folder named RegistrationUser@DefaultDomain under
        /// ApplicationDataPath, creating that folder but not the returned subfolder. Example: user
        /// 1001 and domain D give ...\1001@D\folder. A null account, or any exception while
        /// building or creating the path, falls back to the shared BuildStoragePath(folder).
        /// </summary>
        public override string BuildDataPath(Account account, string folder)
        {
            if(account == null)
                return BuildStoragePath(folder);
            try
            {
                string path = Path.Combine(this.ApplicationDataPath, account.RegistrationUser+"@"+account.DefaultDomain);
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }
                return Path.Combine(path, folder);
            }
            catch(Exception)
            { }
            return BuildStoragePath(folder);
        }

        /// <summary>
        /// Only joins the file name onto the contacts cache folder; reading ContactsPicturesPath
        /// makes sure that folder was created once.
        /// </summary>
        public override string BuildContactsCachePath(string filename)
        {
            return Path.Combine(this.ContactsPicturesPath, filename);
        }

        /// <summary>
        /// XmlConfigurationService receives this manager and true; like the other service
        /// properties it is built once on first read.
        /// </summary>
        public override IConfigurationService ConfigurationService => _configurationService ??
                (_configurationService = new XmlConfigurationService(this, true));

        public override IContactsService ContactService => _contactService ?? (_contactService = new ContactService(this));

        public override IChatService ChatService => _chatService ?? (_chatService = new ChatsService(this));

        public override IHistoryService HistoryService => _historyService ?? (_historyService = new HistoryService(this));

        public override ISoundService SoundService => _soundService ?? (_soundService = new SoundService(this));

        public override IAccountService AccountService => _accountService ?? (_accountService = new AccountService(this));

        public override ILinphoneService LinphoneService => _linphoneService ?? (_linphoneService = new LinphoneService(this));

        /// <summary>
        /// Null when there is no current WPF Application, so every handler below that dereferences
        /// Dispatcher needs one to exist.
        /// </summary>
        public override Dispatcher Dispatcher => Application.Current?.Dispatcher;

        /// <summary>
        /// Flags polled by WaitForServiceCompletion; started handlers set them false and stopped
        /// handlers set them true.
        /// </summary>
        internal bool ConfigurationStopped
        {
            get;
            set;
        }

        internal bool LinphoneCoreStopped
        {
            get;
            set;
        }

        internal bool HistoryServiceStopped
        {
            get;
            set;
        }

        internal bool ContactServiceStopped
        {
            get;
            set;
        }

        internal bool AccountServiceStopped
        {
            get;
            set;
        }

        internal bool ProviderServiceStopped
        {
            get;
        }

        /// <summary>
        /// Gates presence publishing in UpdatePresenceStatus and presence subscriptions in
        /// SubscribeForServices; the constructor sets it false.
        /// </summary>
        internal bool PresenceSupported
        {
            get;
            set;
        }

        /// <summary>
        /// With every flag true, WaitForServiceCompletion returns true at once when no service was
        /// ever started.
        /// </summary>
        private ServiceManager()
        {
            ConfigurationStopped = true;
            LinphoneCoreStopped = true;
            HistoryServiceStopped = true;
            AccountServiceStopped = true;
            ProviderServiceStopped = true;
            ContactServiceStopped = true;
            AccountRegistratorList = new List<AccountRegistrator>();
            PresenceSupported = false;
        }

        /// <summary>
        /// Hooks the start and stop events before anything runs; Start must come after this,
        /// because each later service is started only from these handlers. Reading each service
        /// property here also creates that service. Always returns true.
        /// </summary>
        public bool Initialize()
        {
            ConfigurationService.ServiceStarted += OnConfigurationServiceStarted;
            AccountService.ServiceStarted += OnAccountsServiceStarted;
            HistoryService.ServiceStarted += OnHistoryServiceStarted;
            LinphoneService.ServiceStarted += OnLinphoneServiceStarted;
            ContactService.ServiceStarted += OnContactServiceStarted;

            ConfigurationService.ServiceStopped += OnConfigurationServiceStopped;
            AccountService.ServiceStopped += OnAccountsServiceStopped;
            HistoryService.ServiceStopped += OnHistoryServiceStopped;
            LinphoneService.ServiceStopped += OnLinphoneServiceStopped;
            // Linphone events are bound through the service's own delegate types; each handler
            // below looks the account up before touching any state.
            LinphoneService.GlobalStateChangedEvent += new LinphoneService.GlobalStateChangedDelegate(OnGlobalStateChanged);
            LinphoneService.NetworkReachableEvent += new LinphoneService.NetworkReachabilityChanged(OnLinphoneConnectivityChanged);
            LinphoneService.DialogReceivedEvent += new LinphoneService.DialogReceivedDelegate(OnDialogReceived);
            LinphoneService.PresenceReceivedEvent += new LinphoneService.PresenceReceivedDelegate(OnPresenceReceived);
            LinphoneService.SubscriptionStateChangedEvent += new LinphoneService.SubscriptionStateChangedDelegate(OnSubscriptionStateChanged);
            LinphoneService.PublishStateChangedEvent += new LinphoneService.PublishStateChangedDelegate(OnPublishStateChanged);
            return true;
        }

        /// <summary>
        /// Idle means IdleTimeDetector reports five minutes or more; for example 4.9 minutes gives
        /// false and 5.0 gives true.
        /// </summary>
        public bool IsIdle()
        {
            IdleTimeInfo info = IdleTimeDetector.GetIdleTimeInfo();
            if (info.IdleTime.TotalMinutes >= 5)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Static, so one WMI watcher is shared; Stop stops it if it was created.
        /// </summary>
        private static ManagementEventWatcher m_mewWatcher;

        /// <summary>
        /// Asks WMI in root\CIMV2 for creation, deletion and modification events on Win32_DiskDrive
        /// instances, polled every 3 seconds through WithinInterval. A failure to build or start
        /// the watcher is written to the console and otherwise ignored, which can leave
        /// m_mewWatcher null.
        /// </summary>
        private void SubscribeForUsbDeviceChanges()
        {
            try
            {
                WqlEventQuery q;
                q = new WqlEventQuery();
                q.EventClassName = "__InstanceOperationEvent";
                q.WithinInterval = new TimeSpan(0, 0, 3);
                q.Condition = "TargetInstance ISA 'Win32_DiskDrive'";
                ManagementScope s = new ManagementScope(@"root\CIMV2");
                s.Options.EnablePrivileges = true;
                m_mewWatcher = new ManagementEventWatcher(s, q);
                m_mewWatcher.EventArrived += new EventArrivedEventHandler(USBDeviceChangeEventArrived);
                m_mewWatcher.Start();
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }
        }

        /// <summary>
        /// Any event class other than __InstanceDeletionEvent, including the modification events
        /// that __InstanceOperationEvent also delivers, is reported as an inserted drive. The
        /// result only goes to the console and no manager state changes; the using block disposes
        /// the TargetInstance object.
        /// </summary>
        private void USBDeviceChangeEventArrived(object sender, EventArrivedEventArgs e)
        {

            using (ManagementBaseObject instance = (ManagementBaseObject)e.NewEvent.Properties["TargetInstance"].Value)
            {
                bool attached = false;
                string message = string.Empty;
                var interfaceType = instance.Properties["InterfaceType"]?.Value.ToString();
                if (e.NewEvent.ClassPath.ClassName.Equals("__InstanceDeletionEvent"))
                {
                    attached = false;
                    message = interfaceType + " Drive removed";
                }
                else
                {
                    attached = true;
                    message = interfaceType + " Drive inserted";
                }

                message = message + ": " + instance.Properties["Caption"]?.Value.ToString();

                Console.WriteLine(string.Format("DriveArrival = {0} Message={1}", attached, message));
            }

        }

        /// <summary>
        /// PowerStateChanged(false) is the resume signal; OnSystemSuspended and Stop send true as
        /// the suspend signal.
        /// </summary>
        internal void OnSystemResumed()
        {
            foreach(AccountRegistrator registrator in AccountRegistratorList)
            {
                registrator.PowerStateChanged(false);
            }
        }

        /// <summary>
        /// Sends the suspend signal to each registrator, then blocks the calling thread for 2000 ms
        /// before returning.
        /// </summary>
        internal void OnSystemSuspended()
        {
            foreach (AccountRegistrator registrator in AccountRegistratorList)
            {
                registrator.PowerStateChanged(true);
            }
            System.Threading.Thread.Sleep(2000);
        }

        /// <summary>
        /// The registrator's events are detached and it leaves the list before UnRegisterAccount
        /// and Dispose run, so FindAccountRegistrator no longer returns it while it shuts down. The
        /// account is deleted from AccountService with true whether or not a registrator was found.
        /// </summary>
        internal void AccountRemoved(object sender, Account account)
        {
            var registrator = FindAccountRegistrator(account);
            if (registrator != null)
            {
                registrator.UnsubscribeEvents();
                AccountRegistratorList.Remove(registrator);
                registrator.UnRegisterAccount();
                registrator.Dispose();
            }
            AccountService.DeleteAccount(account, true);
        }

        /// <summary>
        /// Adds an account at runtime. Its registrator is wired to the same handlers used at
        /// startup and given the current network state before it joins the list. When it is the
        /// only registrator after the add (Count == 1), the account becomes the default through
        /// SetDefaultAccount. ScheduleRegisterTask runs last, after all handlers are attached. A
        /// null account fails at the first log line.
        /// </summary>
        public void AddAccountRegistrator(Account account)
        {
            LOG.Info("Add new registrator: " + account.RegistrationUser);
            AccountRegistrator registrator = new AccountRegistrator
            {
                Account = account,
            };
            registrator.SubscribeForEvents();
            registrator.RegistrationCompleted += OnAccountRegistered;
            registrator.UnregistrationCompleted += OnAccountUnregistered;
            registrator.ConfigurationUpdated += OnConfigurationUpdated;
            registrator.NetworkStateChanged(this.NetworkReachable);
            AccountRegistratorList.Add(registrator);
            if (AccountRegistratorList.Count == 1)
            {
                SetDefaultAccount(account);
            }
            registrator.ScheduleRegisterTask();
        }

        /// <summary>
        /// Recomputes NetworkReachable by asking LinphoneService instead of using the reachable
        /// argument, and logs it with an epoch timestamp; existing registrators are not told here.
        /// </summary>
        private void OnLinphoneConnectivityChanged(bool reachable)
        {
            NetworkReachable = LinphoneService.IsNetworkReachable();
            LOG.Info($@"### Network Connectivity is {(NetworkReachable ? "UP" : "DOWN")} {Tools.ToEpoch(DateTime.Now, DateTimeKind.Local)}");
        }

        private void OnGlobalStateChanged(GlobalState state)
        {
            LOG.Debug($"OnGlobal State Changed to {state}");
        }

        /// <summary>
        /// Applies a dialog event to the account's programmable keys. The account is looked up by
        /// the event's AccountId, and unknown accounts are logged to the console and dropped. The
        /// key updates run through Dispatcher.BeginInvoke, which is queued only when the event
        /// arrives on a thread other than the dispatcher's.
        /// </summary>
        private void OnDialogReceived(DialogEventArgs args)
        {
            Account account = ServiceManager.Instance.AccountService.FindAccount(args.EventOrigin.AccountId);
            if (account == null)
            {
                System.Console.WriteLine("WARNING Null account on dialog arrived. " + args.EventOrigin.From.Username + "@" + args.EventOrigin.From.Domain);
                return;
            }
            if (ServiceManager.Instance.Dispatcher.Thread != Thread.CurrentThread)
            {
                ServiceManager.Instance.Dispatcher.BeginInvoke(new Action(
                     delegate ()
                     {
                         foreach (MultiProgrammableKey mpk in account.MpkItems)
                         {
                             // Only BLF, Hold, Line and Speeddial keys track dialog state, and
                             // only those whose Value equals the event's Resource change; these
                             // same categories get dialog subscriptions in SubscribeForServices.
                             if (mpk.Category == MpkType.BLF
                                || mpk.Category == MpkType.Hold
                                || mpk.Category == MpkType.Line
                                || mpk.Category == MpkType.Speeddial)
                             {
                                 if (mpk.Value.Equals(args.Resource))
                                 {
                                     mpk.DlgState = args.State;
                                     mpk.Direction = args.Direction;
                                     mpk.CallId = args.CallId;

                                     // Two key values also drive account flags: a Confirmed dialog
                                     // counts as on, and any other state counts as off.
                                     switch (mpk.Value)
                                     {
                                         case "*72":
                                             {
                                                 // PresenceStatus changes only on a transition: off
                                                 // to on sets DND, on to off sets Online, and a
                                                 // repeated state leaves it alone. Example: IsDndOn
                                                 // false and state Confirmed give PresenceStatus DND
                                                 // and IsDndOn true; a later non-Confirmed state
                                                 // gives Online and false.
                                                 bool isDndOn = (args.State == DialogState.Confirmed);
                                                 if (!account.IsDndOn && isDndOn)
                                                 {
                                                     account.PresenceStatus = "DND";
                                                 }
                                                 else if (account.IsDndOn && !isDndOn)
                                                 {
                                                     account.PresenceStatus = "Online";
                                                 }
                                                 account.IsDndOn = isDndOn;
                                             }
                                             break;
                                         case "*4":
                                             {
                                                 // IsUCFOn simply follows the dialog state, with no
                                                 // presence change.
                                                 bool isUcfOn = (args.State == DialogState.Confirmed);
                                                 account.IsUCFOn = isUcfOn;
                                             }
                                             break;
                                     }
                                 }
                             }
                         }
                     }
                     ));
            }
        }

        /// <summary>
        /// Relays a contact's presence to OnContactOnlineStatusChanged listeners on the dispatcher,
        /// keyed by the event's extension; events for accounts that AccountService does not know
        /// are logged and dropped.
        /// </summary>
        private void OnPresenceReceived(PresenceEventArgs args)
        {
            Account account = ServiceManager.Instance.AccountService.FindAccount(args.EventOrigin.AccountId);
            if (account == null)
            {
                System.Console.WriteLine("WARNING Null account on presence arrived. " + args.EventOrigin.From.Username + "@" + args.EventOrigin.From.Domain);
                return;
            }
            if (Dispatcher.Thread != Thread.CurrentThread)
            {
                Dispatcher.BeginInvoke(new Action(
                     delegate ()
                     {
                         OnContactOnlineStatusChanged?.Invoke(this, new ContactStatusChangedEventArgs(args.Extension, args.OnlineStatus));
                     }
                     ));
            }
        }

        /// <summary>
        /// Routes a publish state change to the registrator whose Account equals the one found by
        /// AccountId; with no such registrator the change is ignored. This match uses
        /// Account.Equals, while FindAccountRegistrator compares AccountID strings.
        /// </summary>
        private void OnPublishStateChanged(PublishStateChangedArgs args)
        {
            Account account = ServiceManager.Instance.AccountService.FindAccount(args.EventOrigin.AccountId);
            if (account == null)
            {
                System.Console.WriteLine("WARNING Null account on publish state changed. " + args.EventOrigin.From.Username + "@" + args.EventOrigin.From.Domain);
                return;
            }
            var registrator = AccountRegistratorList.Where(r =>
            {
                return (account.Equals(r.Account));
            }).FirstOrDefault();
            if (registrator != null)
            {
                registrator.OnPublishStateChanged(args.EventOrigin, args.State);
            }

        }

        /// <summary>
        /// Forwards the subscription state to the owning registrator. For a presence subscription
        /// ending in Deleted or Error, it then reports args.Username as Offline through
        /// OnContactOnlineStatusChanged on the dispatcher.
        /// </summary>
        private void OnSubscriptionStateChanged(SubscriptionStateChangedArgs args)
        {
            Account account = ServiceManager.Instance.AccountService.FindAccount(args.EventOrigin.AccountId);
            if (account == null)
            {
                System.Console.WriteLine("WARNING Null account on publish state changed. " + args.EventOrigin.From.Username + "@" + args.EventOrigin.From.Domain);
                return;
            }
            var registrator = AccountRegistratorList.Where(r =>
            {
                return account.Equals(r.Account);
            }).FirstOrDefault();

            if (registrator != null)
            {
                registrator.OnSubscriptionStateChanged(args.EventOrigin, args.State);
            }

            if (args.EventOrigin.Name == "presence" && (args.State == SubscriptionState.Deleted
                        || args.State == SubscriptionState.Error))
            {
                if (Dispatcher.Thread != Thread.CurrentThread)
                {
                    Dispatcher.BeginInvoke(new Action(
                         delegate ()
                         {
                             OnContactOnlineStatusChanged?.Invoke(this, new ContactStatusChangedEventArgs(args.Username, "Offline"));
                         }
                         ));
                }
            }
        }

        /// <summary>
        /// First step of the startup chain: once configuration is loaded, the stored core config
        /// file path, empty if none, is handed to LinphoneService before it starts;
        /// OnLinphoneServiceStarted continues the chain.
        /// </summary>
        private void OnConfigurationServiceStarted(object sender, EventArgs args)
        {
            LOG.Debug("OnConfigurationService Started");
            ConfigurationStopped = false;
            string configFile = ConfigurationService.Get(ConfSection.Main,
                                   ConfEntry.ConfigFile, "");
            LinphoneService.CoreConfigPath = configFile;
            LinphoneService.Start();
        }

        /// <summary>
        /// Third step: builds a registrator for every stored account, then schedules registration
        /// only for the enabled ones. The account whose AccountID matches the stored DefaultAccount
        /// becomes App.DefaultAccount and its Linphone config is marked primary. When the network
        /// is reachable, configuration and phonebook requests go out at once, before registration
        /// is scheduled. History and chat start last.
        /// </summary>
        private void OnAccountsServiceStarted(object sender, EventArgs args)
        {
            Console.WriteLine("OnAccountService Started");
            // Read once before the loop, so every registrator built here gets the same network
            // state.
            NetworkReachable = LinphoneService.IsNetworkReachable();
            AccountServiceStopped = false;
            string defaultAccount = ConfigurationService.Get(ConfSection.Main, ConfEntry.DefaultAccount, string.Empty);
            List<Account> accounts = AccountService.GetAccountsList();
            foreach (Account account in accounts)
            {
                AccountRegistrator registrator = new AccountRegistrator
                {
                    Account = account
                };
                registrator.SubscribeForEvents();
                if (account.AccountID.Equals(defaultAccount))
                {
                    App.DefaultAccount = account;
                    registrator.LinphoneConfig.IsPrimary = true;
                }
                registrator.RegistrationCompleted += OnAccountRegistered;
                registrator.UnregistrationCompleted += OnAccountUnregistered;
                registrator.ConfigurationUpdated += OnConfigurationUpdated;
                registrator.NetworkStateChanged(NetworkReachable);
                if (NetworkReachable)
                {
                    registrator.RequestConfiguration();
                    registrator.RequestPhonebook();
                }
                AccountRegistratorList.Add(registrator);
            }
            // Matched by Account.Equals against the registrators just built; an enabled account
            // without one is skipped by the null-conditional call.
            IEnumerable<Account> enabledAccounts = AccountService.GetEnabledAccounts();
            foreach (Account account in enabledAccounts)
            {
                var registrator = AccountRegistratorList.Where(r =>
                {
                    return account.Equals(r.Account);
                }).FirstOrDefault();
                registrator?.ScheduleRegisterTask();
            }
            HistoryService.Start();
            ChatService.Start();
        }

        /// <summary>
        /// Only unregister operations are forwarded. AccountUnregistered gets the Account as sender
        /// and IsSuccess as its value, or a null sender when the sender is not an
        /// AccountRegistrator.
        /// </summary>
        private void OnAccountUnregistered(object sender, RegistrationCompletedEventArgs e)
        {
            if (e.RegisterOp)
            {
                return;
            }
            var registrator = sender as AccountRegistrator;
            AccountUnregistered?.Invoke(registrator?.Account, e.IsSuccess);
        }
        /// <summary>
        /// A successful, non-refresh register marks the account Online; for the default account it
        /// also subscribes keys and contacts and publishes presence. AccountRegistered is raised
        /// for every non-refresh register, successful or not, carrying the account and IsSuccess.
        /// Refreshes and unregisters raise nothing here.
        /// </summary>
        private void OnAccountRegistered(object sender, RegistrationCompletedEventArgs e)
        {
            if (!e.RefreshOp)
            {
                if (e.IsSuccess && e.RegisterOp)
                {
                    var registrator = sender as AccountRegistrator;
                    if (registrator != null)
                    {
                        registrator.Account.PresenceStatus = "Online";
                        // Compared by AccountID string; when there is no default account, Equals
                        // receives null and is false, so only the default account subscribes.
                        if (registrator.Account.AccountID.Equals(App.DefaultAccount?.AccountID))
                        {
                            SubscribeForServices(registrator.Account);
                            UpdatePresenceStatus(registrator.Account, registrator.Account.PresenceStatus);
                        }
                    }
                }
                else
                {
                    LOG.Debug("Refresh operation, do not subscribe");
                }
            }
            if (!e.RefreshOp && e.RegisterOp)
            {
                // Sender is the AccountRegistrator; listeners get its account.
                AccountRegistered?.Invoke((sender as AccountRegistrator)?.Account, e.IsSuccess);
            }
        }

        /// <summary>
        /// Runs only when PresenceSupported is on. With no PresenceEvent yet, a new publication is
        /// created; once one exists, it is updated in place, but only if a TupleId is known, and
        /// otherwise nothing happens. The status text is sent as given, and only "offline" in any
        /// letter case maps to Closed; every other text, such as Online or DND, is Open.
        /// </summary>
        public void UpdatePresenceStatus(Account account, string presenceStatus)
        {
            if (!PresenceSupported)
            {
                return;
            }
            var registrator = AccountRegistratorList.Where(r =>
            {
                return account.Equals(r.Account);
            }).FirstOrDefault();

            if (registrator != null)
            {
                if (registrator.PresencePublication.PresenceEvent == null)
                {
                    PresenceBasicStatus openClosed = PresenceBasicStatus.Open;
                    if (presenceStatus.ToLower() == "offline")
                    {
                        openClosed = PresenceBasicStatus.Closed;
                    }
                    LinphoneService.PublishPresenceStatus(account, openClosed, presenceStatus, "0.8");
                }
                else
                {
                    if (!string.IsNullOrEmpty(registrator.PresencePublication.TupleId))
                    {
                        PresenceBasicStatus openClosed = PresenceBasicStatus.Open;
                        if (presenceStatus.ToLower() == "offline")
                        {
                            openClosed = PresenceBasicStatus.Closed;
                        }
                        LinphoneService.UpdatePresenceStatus(account, registrator.PresencePublication.PresenceEvent,
                                                                            openClosed, presenceStatus,
                                                                            registrator.PresencePublication.TupleId, "0.8");
                    }
                }
            }
        }
        /// <summary>
        /// A deleted account is first cleared as default, if it is the default, and then removed
        /// through AccountRemoved; nothing else runs for it. For the default account, subscriptions
        /// are refreshed and ConfigurationUpdated is raised with this manager as sender.
        /// </summary>
        private void OnConfigurationUpdated(object sender, Account account)
        {
            var registrator = sender as AccountRegistrator;
            if (registrator != null)
            {
                if (registrator.AccountIsDeleted)
                {
                    if (App.DefaultAccount != null && App.DefaultAccount.Equals(account))
                    {
                        SetDefaultAccount(null);
                    }
                    AccountRemoved(sender, account);
                    return;
                }
                if (account.AccountID.Equals(App.DefaultAccount?.AccountID))
                {
                    SubscribeForServices(account);
                    ConfigurationUpdated?.Invoke(this, account);
                }
            }
        }

        /// <summary>
        /// Runs only once registration is Ok and a registrator exists. BLF, Speeddial, Hold and
        /// Line keys get a dialog subscription, and VoiceMail keys a message-summary one. When
        /// PresenceSupported is on, each phonebook entry with an office number gets a presence
        /// subscription. Targets the registrator reports through AlreadySubscribed are skipped, so
        /// repeated calls after a refresh or a default change do not resubscribe them.
        /// </summary>
        private void SubscribeForServices(Account account)
        {
            if (account.SipRegistrationState != RegistrationState.Ok)
            {
                return;
            }
            var registrator = FindAccountRegistrator(account);
            if (registrator == null)
            {
                return;
            }

            foreach (MultiProgrammableKey key in account.MpkItems)
            {
                switch (key.Category)
                {
                    case MpkType.BLF:
                    case MpkType.Speeddial:
                    case MpkType.Hold:
                    case MpkType.Line:
                        if (!registrator.AlreadySubscribed(key.Value, "dialog"))
                            LinphoneService.SubscribeForService(key.Value, "dialog", account);
                        break;
                    case MpkType.VoiceMail:
                        if (!registrator.AlreadySubscribed(key.Value, "message-summary"))
                            LinphoneService.SubscribeForService(key.Value, "message-summary", account);
                        break;
                }
            }
            if (PresenceSupported)
            {
                foreach (PhonebookItem item in account.PhoneBookItems.Items)
                {
                    if (item.OfficeNumber.NotBlank())
                    {
                        if (!registrator.AlreadySubscribed(item.OfficeNumber, "presence"))
                            LinphoneService.SubscribeForService(item.OfficeNumber, "presence", account);
                    }
                }
            }
        }

        /// <summary>
        /// For audio and then video, it updates codec accessibility, loads native codecs, fills the
        /// codec list and updates accessibility again. It then applies networking, fmtp, RTCP
        /// feedback from configuration, DTMF mode, line appearance, media encryption and media
        /// settings. SetDefaultAccount calls it for a registered default account.
        /// </summary>
        public void ConfigureLinphoneCore(Account account)
        {
            LinphoneService.UpdateCodecsAccessibility(account, CodecType.Audio);
            LinphoneService.UpdateNativeCodecs(account, CodecType.Audio);
            LinphoneService.FillCodecsList(account, CodecType.Audio);
            LinphoneService.UpdateCodecsAccessibility(account, CodecType.Audio);
            LinphoneService.UpdateCodecsAccessibility(account, CodecType.Video);
            LinphoneService.UpdateNativeCodecs(account, CodecType.Video);
            LinphoneService.FillCodecsList(account, CodecType.Video);
            LinphoneService.UpdateCodecsAccessibility(account, CodecType.Video);
            LinphoneService.UpdateNetworkingParameters(account);
            LinphoneService.configureFmtpCodec();
            ApplyAVPFChanges();
            LinphoneService.SendDtmfAsTelephoneEvent(account.UseRFC2833ForDtmf);
            LinphoneService.SendDtmfAsSipInfo(account.UseDtmfAsSIPInfo);
            LinphoneService.SetLineAppearance(account.LineAppearance);
            LinphoneService.UpdateMediaEncryption(account.MandatorySecure, account.MediaEncryptionType);
            LinphoneService.UpdateMediaSettings(account);
        }

        /// <summary>
        /// Second step: marks the core running, listens for device changes until the stopped
        /// handler detaches, writes CoreConfigPath back under ConfigFile, starts AccountService,
        /// which leads to OnAccountsServiceStarted, and then applies the stored media devices.
        /// </summary>
        private void OnLinphoneServiceStarted(object sender, EventArgs args)
        {
            LinphoneCoreStopped = false;
            LinphoneService.DeviceChanged += OnDeviceChanged;
            ConfigurationService.Set(ConfSection.Main, ConfEntry.ConfigFile, LinphoneService.CoreConfigPath);

            AccountService.Start();

            SetupMediaDevices();
        }

        /// <summary>
        /// Listeners get the stored contact-loading flag, default true. When a default account
        /// exists, they also get a replayed successful phonebook completion for it, using its
        /// ProvisioningURI and a null sender as DownloadPhonebook does. ChatService is started here
        /// as well.
        /// </summary>
        private void OnContactServiceStarted(object sender, EventArgs e)
        {
            ContactServiceStopped = false;
            bool loadContacts = ConfigurationService.Get(ConfSection.Main, ConfEntry.LoadOutlookContacts, true);
            LoadOutlookContactsChanged?.Invoke(this, loadContacts);
            if (App.DefaultAccount != null)
            {
                var args = new PhonebookRequestCompletedEventArgs(true);
                args.URI = App.DefaultAccount.ProvisioningURI;
                args.Account = App.DefaultAccount;
                PhonebookRequestCompleted?.Invoke(null, args);
            }
            ChatService.Start();
        }

        private void OnHistoryServiceStarted(object sender, EventArgs args)
        {
            HistoryServiceStopped = false;
        }

        private void OnConfigurationServiceStopped(object sender, EventArgs args)
        {
            ConfigurationStopped = true;
        }

        private void OnAccountsServiceStopped(object sender, EventArgs args)
        {
            AccountServiceStopped = true;
        }

        /// <summary>
        /// Detaches the DeviceChanged handler added in OnLinphoneServiceStarted, so a later restart
        /// adds it only once.
        /// </summary>
        private void OnLinphoneServiceStopped(object sender, EventArgs args)
        {
            LinphoneCoreStopped = true;
            LinphoneService.DeviceChanged -= OnDeviceChanged;
        }

        private void OnHistoryServiceStopped(object sender, EventArgs args)
        {
            HistoryServiceStopped = true;
        }

        /// <summary>
        /// Returns true as soon as the core, history, account, provider and configuration flags are
        /// all true, or false once the time runs out; for example, secToWait 3 gives 150 checks.
        /// </summary>
        internal bool WaitForServiceCompletion(int secToWait)
        {
            LOG.Debug("WaitForServiceCompletion Waiting for termination");
            int cycles = secToWait * 50;
            // Polls in 20 ms steps, 50 cycles a second, so the sleeps add up to about secToWait
            // seconds. ProviderServiceStopped is set to true in the constructor and has no
            // setter, so it never holds the loop open.
            while ((cycles--) > 0)
            {
                if (LinphoneCoreStopped && HistoryServiceStopped &&
                    AccountServiceStopped && ProviderServiceStopped &&
                    ConfigurationStopped)
                {
                    LOG.Debug("All service completed successfully");
                    return true;
                }
                else
                {
                    Thread.Sleep(20);
                }
            }
            LOG.Debug("!!!!!!! Forcibly terminate");
            return false;
        }

        /// <summary>
        /// Starts only configuration and sound directly; every other service starts from the chain
        /// that OnConfigurationServiceStarted begins, so Initialize must run first.
        /// </summary>
        internal void Start()
        {
            LOG.Info("Starting services...");
            ConfigurationService.Start();
            SoundService.Start();
        }

        /// <summary>
        /// Shuts down in a fixed order. The USB watcher, history and configuration stop first. Then
        /// every registrator is detached and sent the suspend signal before any is disposed, and
        /// the list is cleared. Finally contacts, chat, the Linphone core and the account service
        /// stop. The stopped handlers update the flags that WaitForServiceCompletion polls.
        /// </summary>
        internal void Stop()
        {
            LOG.Info("Stopping services...");
            m_mewWatcher?.Stop();
            LOG.Debug("Stopping History service...");
            HistoryService.Stop();
            LOG.Debug("Stopping Configuration service...");
            ConfigurationService.Stop();
            foreach (AccountRegistrator registrator in AccountRegistratorList)
            {
                registrator.UnsubscribeEvents();
                registrator.PowerStateChanged(true);
            }
            foreach (AccountRegistrator registrator in AccountRegistratorList)
            {
                registrator.Dispose();
            }
            AccountRegistratorList.Clear();
            ContactService.Stop();
            ChatService.Stop();
            LOG.Debug("Stopping core service...");
            LinphoneService.Stop();
            LOG.Debug("Stopping Account service...");
            AccountService.Stop();

            LOG.Info("All services stopped");
        }

        /// <summary>
        /// Matches by AccountID string; a null account gives null, and among duplicate matches the
        /// first wins.
        /// </summary>
        internal AccountRegistrator FindAccountRegistrator(Account account)
        {
            if (account == null)
            {
                return null;
            }
            return AccountRegistratorList.Where(c => account.AccountID.Equals(c.Account.AccountID)).FirstOrDefault();
        }

        /// <summary>
        /// Exact, case-sensitive match on RegistrationUser and DefaultDomain; a null or empty part
        /// returns null without searching.
        /// </summary>
        internal AccountRegistrator FindAccountRegistrator(string username, string domain)
        {
            if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(domain))
            {
                return null;
            }
            return AccountRegistratorList.Where(c => username.Equals(c.Account.RegistrationUser) &&
                                                        domain.Equals(c.Account.DefaultDomain)).FirstOrDefault();
        }

        /// <summary>
        /// Persists the contact-loading flag at once with SaveConfig, then notifies listeners with
        /// the new value.
        /// </summary>
        internal void SetLoadOutlookContacts(bool loadOutlookContacts)
        {
            ConfigurationService.Set(ConfSection.Main, ConfEntry.LoadOutlookContacts, loadOutlookContacts);
            ConfigurationService.SaveConfig();
            LoadOutlookContactsChanged?.Invoke(this, loadOutlookContacts);
        }

        /// <summary>
        /// Logs only the exception message, not its stack trace, after the caller's label.
        /// </summary>
        internal static void LogError(string message, System.Exception ex)
        {
            LOG.Error(string.Format("Exception occurred in {0}: {1}", message, ex.Message));
        }

        /// <summary>
        /// AccountService.Save is called without the account; a null account only skips the call.
        /// </summary>
        internal void SaveAccountSettings(Account account)
        {
            if (account != null)
            {
                AccountService.Save();
            }
        }

        /// <summary>
        /// Settings are saved only when UpdateCodecsAccessibility returns false; a true result
        /// returns without saving.
        /// </summary>
        internal void ApplyCodecChanges(Account account, CodecType codec)
        {
            if (!LinphoneService.UpdateCodecsAccessibility(account, codec))
            {
                SaveAccountSettings(account);
                return;
            }
        }

        internal void ApplyNetworkingChanges(Account account)
        {
            LinphoneService.UpdateNetworkingParameters(account);
        }

        /// <summary>
        /// Reads RTCPMode, default Off, and matches it case-insensitively. Only explicit selects
        /// AVPF_MODE_EXPLICIT; implicit, Off and any other text give AVPF_MODE_OFF. The mode goes
        /// with the default account's Linphone config, or with null when the default account has no
        /// registrator.
        /// </summary>
        internal void ApplyAVPFChanges()
        {
            string mode = ConfigurationService.Get(ConfSection.Main, ConfEntry.RTCPMode, "Off");
            AVPFMode avpfMode = AVPFMode.AVPF_MODE_OFF;
            switch (mode.ToLower())
            {
                case "implicit":
                    {
                        avpfMode = AVPFMode.AVPF_MODE_OFF;
                    }
                    break;
                case "explicit":
                    {
                        avpfMode = AVPFMode.AVPF_MODE_EXPLICIT;
                    }
                    break;
            }
            var registrator = FindAccountRegistrator(App.DefaultAccount);
            LinphoneService.SetRTCPFeedback(avpfMode, registrator?.LinphoneConfig);
        }

        /// <summary>
        /// The completion events carry a null sender on success and the caught exception as sender
        /// on failure; AccountRegistered and AccountUnregistered use the Account as sender.
        /// </summary>
        public event EventHandler<AutoProvisioningCompletedEventArgs> AutoProvisionCompleted;
        public event EventHandler<PhonebookRequestCompletedEventArgs> PhonebookRequestCompleted;
        public event EventHandler<bool> AccountRegistered;
        public event EventHandler<bool> AccountUnregistered;
        public event EventHandler<DefaultAccountChangedEventArgs> DefaultAccountChanged;
        public event EventHandler<bool> LoadOutlookContactsChanged;
        public event EventHandler<Account> ConfigurationUpdated;
        public event EventHandler<ContactStatusChangedEventArgs> OnContactOnlineStatusChanged;

        /// <summary>
        /// Posts the token as a small JSON body and expects a Phonebook back. On success, the
        /// account's items are replaced, and the container or list is created when missing. A null
        /// result or null Items leaves the stored list as it was but still reports success. Since
        /// the method is async void, these catch blocks are the only place its failures surface,
        /// each reported with false.
        /// </summary>
        internal async void DownloadPhonebook(string uri, string token, Account account)
        {
            try
            {
                string content = "{\"token\":\"" + token + "\"}";
                Phonebook phonebook = await XMLWebRequest.MakePostWebRequestAsync<Phonebook>(uri, content);
                if (phonebook?.Items != null)
                {
                    LOG.Info(String.Format("[{0}] Phonebook Downloaded. Total {1} records found.",
                                                                account.RegistrationUser, phonebook.Items.Count));
                    if (account.PhoneBookItems == null)
                    {
                        account.PhoneBookItems = new Phonebook();
                    }
                    // The clear and refill both happen inside this lock, so readers that lock the
                    // same Phonebook object see either the old list or the new one, never a
                    // half-filled one.
                    lock (account.PhoneBookItems)
                    {
                        if (account.PhoneBookItems.Items == null)
                        {
                            account.PhoneBookItems.Items = new List<PhonebookItem>(phonebook.Items);
                        }
                        else
                        {
                            account.PhoneBookItems.Items.Clear();
                            account.PhoneBookItems.Items.AddRange(phonebook.Items);
                        }
                    }
                }
                else
                {
                    LOG.Info("[" + account.RegistrationUser + "] Phonebook Downloaded. Total 0 records.");
                }
                var args = new PhonebookRequestCompletedEventArgs(true);
                args.URI = uri;
                args.Account = account;
                PhonebookRequestCompleted?.Invoke(null, args);
            }
            catch (XmlException xe)
            {
                LOG.Error("Phonebook Download failed. " + xe.Message);
                var args = new PhonebookRequestCompletedEventArgs(false);
                args.ErrorReason = xe.xmlExceptionType;
                PhonebookRequestCompleted?.Invoke(xe, args);
            }
            catch (Exception ex)
            {
                LOG.Error("Phonebook Download failed. " + ex.Message);
                var args = new PhonebookRequestCompletedEventArgs(false);
                args.ErrorMessage = ex.Message;
                PhonebookRequestCompleted?.Invoke(ex, args);
            }
        }

        private void OnDeviceChanged(object sender, DeviceChangedEventArgs e)
        {
            LOG.Debug(String.Format("Device changed Configured: {0} Active: {1} DevType: {2}", e.ConfigDeviceId, e.ActiveDeviceId, e.DevType));
        }
        /// <summary>
        /// Each setting defaults to DefaultDevice, which always counts as available. An available
        /// stored id is applied to the core. Otherwise, or when the stored value is empty, the id
        /// of the device Linphone reports as selected is written back to configuration, with no
        /// setter call. The configuration is saved once at the end, and only if something was
        /// written.
        /// </summary>
        public void SetupMediaDevices()
        {
            bool update = false;
            string configDevice = ConfigurationService.Get(ConfSection.Main, ConfEntry.Camera, "DefaultDevice");
            var devices = GetAvailableCameras();
            if (!string.IsNullOrEmpty(configDevice))
            {

                if (IsDeviceAvailable(configDevice, devices))
                {
                    LinphoneService.SetCamera(configDevice);
                }
                else
                {
                    Device device = GetSelectedCamera();
                    if (device != null)
                    {
                        ConfigurationService.Set(ConfSection.Main, ConfEntry.Camera, device.DeviceId);
                        update = true;
                    }
                }
            }
            else
            {
                Device device = GetSelectedCamera();
                if (device != null)
                {
                    ConfigurationService.Set(ConfSection.Main, ConfEntry.Camera, device.DeviceId);
                    update = true;
                }
            }
            configDevice = ConfigurationService.Get(ConfSection.Main, ConfEntry.CaptureDevice, "DefaultDevice");
            devices = GetAvailableMicrophones();
            if (!string.IsNullOrEmpty(configDevice))
            {
                if (IsDeviceAvailable(configDevice, devices))
                {
                    LinphoneService.SetCaptureDevice(configDevice);
                }
                else
                {
                    Device device = GetSelectedMicrophone();
                    if (device != null)
                    {
                        ConfigurationService.Set(ConfSection.Main, ConfEntry.CaptureDevice, device.DeviceId);
                        update = true;
                    }
                }
            }
            else
            {
                Device device = GetSelectedMicrophone();
                if (device != null)
                {
                    ConfigurationService.Set(ConfSection.Main, ConfEntry.CaptureDevice, device.DeviceId);
                    update = true;
                }
            }

            configDevice = ConfigurationService.Get(ConfSection.Main, ConfEntry.SpeakerDevice, "DefaultDevice");
            devices = GetAvailableSpeakers();
            if (!string.IsNullOrEmpty(configDevice))
            {
                if (IsDeviceAvailable(configDevice, devices))
                {
                    LinphoneService.SetSpeakerDevice(configDevice);
                }
                else
                {
                    Device device = GetSelectedSpeaker();
                    if (device != null)
                    {
                        ConfigurationService.Set(ConfSection.Main, ConfEntry.SpeakerDevice, device.DeviceId);
                        update = true;
                    }
                }
            }
            else
            {
                Device device = GetSelectedSpeaker();
                if (device != null)
                {
                    ConfigurationService.Set(ConfSection.Main, ConfEntry.SpeakerDevice, device.DeviceId);
                    update = true;
                }
            }

            // Ringer and media ids are checked against the speaker list still held in devices,
            // since devices is not fetched again after GetAvailableSpeakers.
            configDevice = ConfigurationService.Get(ConfSection.Main, ConfEntry.RingerDevice, "DefaultDevice");
            if (!string.IsNullOrEmpty(configDevice))
            {
                if (IsDeviceAvailable(configDevice, devices))
                {
                    LinphoneService.SetRingerDevice(configDevice);
                }
                else
                {
                    Device device = GetSelectedRinger();
                    if (device != null)
                    {
                        ConfigurationService.Set(ConfSection.Main, ConfEntry.RingerDevice, device.DeviceId);
                        update = true;
                    }
                }
            }
            else
            {
                Device device = GetSelectedRinger();
                if (device != null)
                {
                    ConfigurationService.Set(ConfSection.Main, ConfEntry.RingerDevice, device.DeviceId);
                    update = true;
                }
            }

            // Instance is this same object here, so this reads the same configuration service as
            // the lines above.
            configDevice = ServiceManager.Instance.ConfigurationService.Get(ConfSection.Main, ConfEntry.MediaDevice, "DefaultDevice");
            if (!string.IsNullOrEmpty(configDevice))
            {
                if (IsDeviceAvailable(configDevice, devices))
                {
                    LinphoneService.SetMediaDevice(configDevice);
                }
                else
                {
                    Device device = GetSelectedMediaDevice();
                    if (device != null)
                    {
                        ConfigurationService.Set(ConfSection.Main, ConfEntry.MediaDevice, device.DeviceId);
                        update = true;
                    }
                }
            }
            else
            {
                Device device = GetSelectedMediaDevice();
                if (device != null)
                {
                    ConfigurationService.Set(ConfSection.Main, ConfEntry.MediaDevice, device.DeviceId);
                    update = true;
                }
            }
            if (update)
            {
                ConfigurationService.SaveConfig();
            }
        }

        /// <summary>
        /// A null account is ignored; otherwise only the media settings are applied again, not
        /// codecs or networking.
        /// </summary>
        internal void ApplyMediaSettingsChanges(Account account)
        {
            if (account == null)
            {
                return;
            }
            LinphoneService.UpdateMediaSettings(account);
        }

        /// <summary>
        /// App.DefaultAccount and the stored DefaultAccount id change first, with an empty id for
        /// null, but configuration is not saved here. Every registrator marked primary is demoted
        /// and, if registered, has its subscription data reset. The new account's registrator,
        /// matched by AccountID, becomes primary and the default proxy, and if registered it is
        /// configured and subscribed. DefaultAccountChanged is raised last on a thread-pool thread,
        /// with the new and previous accounts, so its handlers do not run on the UI thread.
        /// </summary>
        public async void SetDefaultAccount(Account account)
        {
            var lastDefault = App.DefaultAccount;
            App.DefaultAccount = account;
            ConfigurationService.Set(ConfSection.Main, ConfEntry.DefaultAccount, account?.AccountID ?? string.Empty);

            // ToList takes a snapshot of the primary registrators before any flag is cleared.
            foreach (AccountRegistrator registrator in AccountRegistratorList.Where(r => r.LinphoneConfig.IsPrimary).ToList())
            {
                registrator.LinphoneConfig.IsPrimary = false;
                if (registrator.Account.SipRegistrationState == RegistrationState.Ok)
                {
                    registrator.ResetSubscriptionData(registrator.Account);
                }
            }
            if (account != null)
            {
                var registrator = AccountRegistratorList.Where(r =>
                {
                    return (r.Account.AccountID == account.AccountID);
                }).FirstOrDefault();
                if (registrator != null)
                {
                    registrator.LinphoneConfig.IsPrimary = true;
                    LinphoneService.SetDefaultProxy(registrator.LinphoneConfig);
                    if (registrator.Account.SipRegistrationState == RegistrationState.Ok)
                    {
                        LOG.Debug("SetDefault Configure");
                        ConfigureLinphoneCore(registrator.Account);
                        LOG.Debug("SetDefault Subscribe");
                        SubscribeForServices(registrator.Account);
                    }
                }
            }
            await Task.Run(() => DefaultAccountChanged?.Invoke(this, new DefaultAccountChangedEventArgs(account, lastDefault)));
        }

        /// <summary>
        /// A null or empty id is unavailable and the DefaultDevice marker always passes. Any other
        /// id needs an exact, case-sensitive DeviceId match in the list.
        /// </summary>
        public bool IsDeviceAvailable(string deviceId, List<Device> deviceList)
        {
            if (string.IsNullOrEmpty(deviceId))
            {
                return false;
            }
            if (deviceId.Equals("DefaultDevice"))
            {
                return true;
            }
            foreach (Device device in deviceList)
            {
                if (device.DeviceId.Equals(deviceId))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// These device getters pass straight through to LinphoneService; SetupMediaDevices uses
        /// them for its availability checks and fallbacks.
        /// </summary>
        public List<Device> GetAvailableCameras()
        {
            return LinphoneService.GetAvailableCameras();
        }

        public Device GetSelectedCamera()
        {
            return LinphoneService.GetSelectedCamera();
        }

        public List<Device> GetAvailableMicrophones()
        {
            return LinphoneService.GetAvailableMicrophones();
        }

        public Device GetSelectedMicrophone()
        {
            return LinphoneService.GetSelectedMicrophone();
        }

        public List<Device> GetAvailableSpeakers()
        {
            return LinphoneService.GetAvailableSpeakers();
        }

        public Device GetSelectedSpeaker()
        {
            return LinphoneService.GetSelectedSpeaker();
        }

        public Device GetSelectedRinger()
        {
            return LinphoneService.GetSelectedRingerDevice();
        }

        public Device GetSelectedMediaDevice()
        {
            return LinphoneService.GetSelectedMediaDevice();
        }

        /// <summary>
        /// Fetches the provisioning configuration, normalises it, and reports through
        /// AutoProvisionCompleted; success means a non-null configuration came back. A
        /// JsonException reports its own type, the matching GetErrorReason text and the URI taken
        /// from the exception. When its inner exception is a WebException with ProtocolError
        /// status, meaning the server answered with an error status, ErrorReason becomes
        /// NoPrimaryLine while ErrorMessage keeps the text for the original type.
        /// </summary>
        public async void StartAutoProvision(string uri)
        {
            LOG.Debug(string.Format("Requesting auto provision file: {0} ", uri));
            try
            {
                var lineConfig = await JsonWebRequest.MakeConfigurationWebRequestAsync(uri);
                lineConfig?.NormalizeValues();
                var args = new AutoProvisioningCompletedEventArgs(lineConfig != null);
                args.LineConfiguration = lineConfig;
                args.URI = uri;
                AutoProvisionCompleted?.Invoke(null, args);
            }
            catch (JsonException je)
            {
                var args = new AutoProvisioningCompletedEventArgs(false);
                args.ErrorReason = je.jsonExceptionType;
                args.ErrorMessage = GetErrorReason(je.jsonExceptionType);
                args.URI = je.RequestUri;
                if (je.InnerException is WebException webEx && (webEx.Status == WebExceptionStatus.ProtocolError))
                {
                    args.ErrorReason = ExceptionType.NoPrimaryLine;
                }
                AutoProvisionCompleted?.Invoke(je, args);
            }
            catch (Exception ex)
            {
                var args = new AutoProvisioningCompletedEventArgs(false);
                args.ErrorMessage = ex.Message;
                args.URI = uri;
                AutoProvisionCompleted?.Invoke(ex, args);
            }
        }

        /// <summary>
        /// Maps failure types to user-facing text; any type without a case gives Unknown error.
        /// </summary>
        private string GetErrorReason(ExceptionType type)
        {
            switch (type)
            {
                case ExceptionType.InvalidData:
                    {
                        return "Invalid configuration data.";
                    }
                case ExceptionType.FetchFailed:
                    {
                        return "Failed to fetch configuration";
                    }
                case ExceptionType.NoPrimaryLine:
                    {
                        return "No such line configured";
                    }
                default:
                    return "Unknown error";
            }
        }

        public void AddAccount()
        {
        }

        /// <summary>
        /// Only removes the Linphone configurations for id; the registrator list and AccountService
        /// are not touched here.
        /// </summary>
        public void RemoveAccount(string id)
        {
            LinphoneService.RemoveConfigurations(id);
        }

        /// <summary>
        /// Video calls first need CanMakeVideoCall, and the default account must exist and be
        /// registered; otherwise a dialog explains why and nothing is dialled. Only the user part
        /// of remoteUri is kept, and host and port come from the default account. Example:
        /// sip:1001@h:5070 becomes sip:1001@DefaultDomain:DefaultPort after TrimUsername.
        /// </summary>
        public void MakeCall(string remoteUri, bool isVideoOn)
        {
            if (isVideoOn)
            {
                if (!ServiceManager.Instance.LinphoneService.CanMakeVideoCall())
                {
                    (Application.Current.MainWindow as MainWindow)?.ShowDialogBox("Make Call", "Video call not supported yet.",
                            MessageBoxImage.Exclamation);
                    return;
                }
            }

            if ((App.DefaultAccount == null) || (App.DefaultAccount.SipRegistrationState != RegistrationState.Ok))
            {
                (Application.Current.MainWindow as MainWindow)?.ShowDialogBox("Make Call", App.DefaultAccount == null ?
                        "No default configured account found" : "Account is not registered.",
                        MessageBoxImage.Hand);
                return;
            }
            string user;
            string host;
            int port;
            Tools.ParseSipAddress(remoteUri, out user, out host, out port);
            user = Tools.TrimUsername(user);
            LOG.Info("Make outgoing call to "+user);
            LinphoneService.MakeCall(App.DefaultAccount, string.Format("sip:{0}@{1}:{2}", user,
                                                                                App.DefaultAccount.DefaultDomain,
                                                                                App.DefaultAccount.DefaultPort), isVideoOn, false, false, isVideoOn);


        }
        /// <summary>
        /// The guard checks the default account, but the target address uses the account argument's
        /// domain and port. If ParseSipAddress fails, nothing happens and no message is shown.
        /// </summary>
        public void TransferCall(string remoteUri, Account account)
        {
            if ((App.DefaultAccount == null) || (App.DefaultAccount.SipRegistrationState != RegistrationState.Ok))
            {
                (Application.Current.MainWindow as MainWindow)?.ShowDialogBox("Make Call", App.DefaultAccount == null ?
                        "No default configured account found" : "Account is not registered.",
                        MessageBoxImage.Hand);
                return;
            }
            if (Tools.ParseSipAddress(remoteUri, out string user, out string host, out int port))
            {
                user = Tools.TrimUsername(user);
                LOG.Info("Transfer call to " + user);
                LinphoneService.TransferCall(string.Format("sip:{0}@{1}:{2}", user,
                                                                                account.DefaultDomain,
                                                                                account.DefaultPort));
            }

        }

        /// <summary>
        /// Works like TransferCall, and also passes replaces on to LinphoneService.InterceptCall
        /// and logs it as the call id; an unparsable URI is ignored without a message.
        /// </summary>
        public void InterceptCall(string remoteUri, string replaces, Account account)
        {
            if ((App.DefaultAccount == null) || (App.DefaultAccount.SipRegistrationState != RegistrationState.Ok))
            {
                (Application.Current.MainWindow as MainWindow)?.ShowDialogBox("Intercept Call", App.DefaultAccount == null ?
                        "No default configured account found" : "Account is not registered.",
                        MessageBoxImage.Hand);
                return;
            }
            if (Tools.ParseSipAddress(remoteUri, out string user, out string host, out int port))
            {
                user = Tools.TrimUsername(user);
                LOG.Info("Intercept call of " + user + " .CallID: "+replaces);
                LinphoneService.InterceptCall(string.Format("sip:{0}@{1}:{2}", user, account.DefaultDomain, account.DefaultPort), replaces);
            }

        }

        /// <summary>
        /// Shared log4net logger for this class; some warning paths above write to the console
        /// instead.
        /// </summary>
        private static readonly log4net.ILog LOG = log4net.LogManager.GetLogger(typeof(ServiceManager));
    }
}
