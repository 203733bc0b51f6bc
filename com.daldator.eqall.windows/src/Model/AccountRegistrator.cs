/*
 * Keeps one SIP account registered through the Linphone service. Register and unregister requests
 * are delayed on one-shot System.Timers timers, and each attempt moves to the next entry of the
 * account's domain list. RegistrationChanged then decides whether to retry, report the result or
 * stop. Timer ticks and service events that arrive on other threads are mostly re-posted to the
 * ServiceManager dispatcher thread before they change state. Two guard timers, 5 s for register
 * and 3 s for unregister, restart the cycle when no answer arrives. The class also tracks dialog
 * subscriptions and the presence publication, and runs auto-provisioning on a check-sync notify;
 * SubscribeForEvents must be called before any of these handlers run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Timers;
using com.daldator.eqall.core.Enums;
using com.daldator.eqall.core.Events;
using com.daldator.eqall.core.linphone;
using com.daldator.eqall.core.Model;
using com.daldator.eqall.core.Services;
using com.daldator.eqall.core.Utilities;
using com.daldator.eqall.windows.Args;
using com.daldator.eqall.windows.Interfaces;
using com.daldator.eqall.windows.Services;
using log4net;

namespace com.daldator.eqall.windows.Model
{
	public class AccountRegistrator : IDisposable, ISubscribeEvents
	{
		/// <summary>
		/// Set when a register request goes out, or when an Ok drops to None. Cleared on Ok, Failed
		/// or Cleared. While set, a Progress report restarts the register guard and is allowed to
		/// move the account off Ok.
		/// </summary>
		private bool _waitingForRegister;
		/// <summary>
		/// Set by UnRegisterAccount and cleared on Failed or Cleared. While set, a Progress report
		/// restarts the unregister guard, and a Cleared state after a fired register guard is
		/// reported as an unregistration instead of being retried.
		/// </summary>
		private bool _waitingForUnregister;
		/// <summary>
		/// One-shot 5000 ms guard, started by each RegisterAccount. If it elapses, the attempt
		/// counts as lost and a new register task is scheduled.
		/// </summary>
		private Timer _registrationGuardTimer;
		/// <summary>
		/// One-shot 3000 ms guard, started by UnRegisterAccount. If it elapses, the account is
		/// treated as unregistered and registration is scheduled again.
		/// </summary>
		private Timer _unregisterGuardTimer;
		/// <summary>
		/// One-shot timer that delays RegisterAccount. CreateRegisterTask creates it on first use
		/// and reuses it after that; DestroyRegisterTaskTimer disposes it.
		/// </summary>
		private Timer registerTaskTimer;
		/// <summary>
		/// One-shot timer that delays the unregister. It is disposed and set to null on each tick,
		/// so every ScheduleUnregisterTask builds a fresh one.
		/// </summary>
		private Timer unregisterTaskTimer;
		/// <summary>
		/// Two-second delay between DestroyAccount and the final unregister or
		/// ConfigurationUpdated.
		/// </summary>
		private Timer deleteAccountTimer;
		/// <summary>
		/// Delay in ms for a first or fast retry. ScheduleRegisterTask uses 120000 ms once
		/// RetryCount exceeds 1, and failures with Forbidden or Unauthorized use 30000 ms.
		/// </summary>
		private const int REGISTER_TIMEOUT = 200;
		/// <summary>
		/// This flag and the next one alternate so each connection sound plays once per transition.
		/// Playing the connected sound clears this flag and sets the other, and the other way
		/// round. The constructor arms the connected sound first.
		/// </summary>
		private bool _playRegisterNotify;
		private bool _playUnregisterNotify;
		private readonly object lockRegister = new object();
		private object lockUnregister = new object();

		private static readonly ILog LOG = LogManager.GetLogger(typeof(AccountRegistrator));
		private Account _account;
		/// <summary>
		/// Set when the register guard elapses and cleared by the next RegisterAccount. While set,
		/// ScheduleRegisterTask restarts RetryCount from zero, and a Cleared state triggers a
		/// re-register.
		/// </summary>
		private bool _registrationGuardFired = false;
		/// <summary>
		/// Blocks overlapping provisioning runs. OnAutoProvisionCompleted clears it when the result
		/// for this account's provisioning URI arrives.
		/// </summary>
		private bool _isAutoProvisionRunning = false;
		/// <summary>
		/// While false, register and unregister scheduling mark the account Failed instead of
		/// sending requests. It is refreshed from LinphoneService when an Ok registration drops to
		/// Progress.
		/// </summary>
		private bool _isNetworkConnected = true;
		/// <summary>
		/// When true, the next RegisterAccount rebuilds _domainsQueue from AvailableDomains. When
		/// false, it just takes the next queued domain.
		/// </summary>
		private bool _defaultDomainLoaded;
		/// <summary>
		/// Domains still to try in the current rotation. It is refilled with the whole list once
		/// empty.
		/// </summary>
		private Queue<DomainInfo> _domainsQueue = new Queue<DomainInfo>();
		/// <summary>
		/// Set before unregistering for a network loss or changed credentials, so that the
		/// resulting Cleared state starts a new registration instead of raising
		/// UnregistrationCompleted.
		/// </summary>
		private bool _registerOnNetworkUp;
		/// <summary>
		/// Set by a check-sync notify. It is only read for the auto-provisioning log line.
		/// </summary>
		private bool _checkSyncRequested;
		private bool _systemSuspended = false;

		/// <summary>
		/// Dialog subscriptions created for this account. Every access locks on the list itself,
		/// because the Linphone callbacks and the dispatcher both touch it.
		/// </summary>
		private List<DialogSubscription> _subscriptionList = new List<DialogSubscription>();

		/// <summary>
		/// Assigning an account marks the domain list for rebuild. Assigning null tears down both
		/// task timers and stops both guards, which is how Dispose ends all pending work.
		/// </summary>
		public Account Account
		{
			get { return _account; }
			set
			{
				_account = value;
				_defaultDomainLoaded = true;
				if (_account == null)
				{
					DestroyUnregisterTaskTimer();
					DestroyRegisterTaskTimer();
					StopUnRegistrationGuardTimer(false);
					StopRegistrationGuardTimer(false);
					if (_registrationGuardTimer != null) _registrationGuardTimer.Stop();
					return;
				}
				// ProxyHost is kept equal to DefaultDomain. RegisterAccount resets both on every
				// attempt.
				_account.ProxyHost = _account.DefaultDomain;
				LOG.Debug($"[{_account.RegistrationUser}] New Account Added: {_account.AccountID}");
			}
		}

		/// <summary>
		/// Set only by DestroyAccount. After that, UnRegisterAccount does nothing and
		/// RegistrationChanged only finishes the unregister or raises ConfigurationUpdated.
		/// </summary>
		public bool AccountIsDeleted { get; private set; }

		/// <summary>
		/// The object passed to LinphoneService Register and Unregister. RegisterAccount refills it
		/// on every attempt. Start events are matched against it with Equals, so events for other
		/// accounts' configurations are ignored.
		/// </summary>
		public LinphoneConfiguration LinphoneConfig { get; }

		public event EventHandler<RegistrationCompletedEventArgs> RegistrationCompleted;
		public event EventHandler<RegistrationCompletedEventArgs> UnregistrationCompleted;
		public event EventHandler AccountRemoved;
		public event EventHandler<Account> ConfigurationUpdated;

		public PresenceSubscription PresencePublication { get; } = new PresenceSubscription(); //SIP User Presencence Subscription

		public string ErrorMessage { get; private set; }
		/// <summary>
		/// Attempts in the current cycle. Example: with state None, ScheduleRegisterTask resets it
		/// to 0 and then makes it 1, so it waits 200 ms. The task tick raises it to 2, so the next
		/// ScheduleRegisterTask without a reset makes it 3 and waits 120000 ms.
		/// </summary>
		public int RetryCount { get; private set; }

		public bool SignOutRequest { get; set; }

		/// <summary>
		/// The reason reported with the latest state change, whatever that state was.
		/// </summary>
		public Reason RegistrationFailReason { get; private set; }

		/// <summary>
		/// Both guards use AutoReset false, so each Start arms one timeout. Stop followed by Start
		/// in the Stop*GuardTimer methods restarts the full interval.
		/// </summary>
		public AccountRegistrator()
		{
			_registrationGuardTimer = new Timer();
			_registrationGuardTimer.Interval = 5000;
			_registrationGuardTimer.AutoReset = false;
			_registrationGuardTimer.Elapsed += RegistrationGuardTimerOnTick;

			_unregisterGuardTimer = new Timer();
			_unregisterGuardTimer.Interval = 3000;
			_unregisterGuardTimer.AutoReset = false;
			_unregisterGuardTimer.Elapsed += UnregistrationGuardTimerOnTick;

			LinphoneConfig = new LinphoneConfiguration();
			_playRegisterNotify = true;

			_isNetworkConnected = true;

			_systemSuspended = false;
		}

		/// <summary>
		/// Reacts only to a check-sync notify whose sender matches this account's user and current
		/// default domain. After a 2 s one-shot delay, RequestConfiguration runs on the timer's
		/// pool thread, and the timer then disposes itself.
		/// </summary>
		private void LinphoneServiceOnNotifyReceived(EventNotificationArgs args)
		{
			if (args.EventOrigin.Name.ToLower() == "check-sync" && args.EventOrigin.From.Username.Equals(Account.RegistrationUser) && args.EventOrigin.From.Domain.Equals(Account.DefaultDomain))
			{
				_checkSyncRequested = true;
				Timer delayTimer = new Timer(2000) {AutoReset = false};
				delayTimer.Elapsed += (sender, eventArgs) =>
				{
					RequestConfiguration();
					var t = sender as Timer;
					t?.Dispose();
				};
				delayTimer.Start();
			}
		}

		/// <summary>
		/// Records each subscription created for this account as Outgoing_Progress.
		/// OnSubscriptionStateChanged and AlreadySubscribed can then find it by its event
		/// reference.
		/// </summary>
		private void OnSubscriptionCreated(EventNotificationArgs args)
		{
			if (Account == null)
				return;

			if (Account.AccountID == args.AccountId)
			{
				Console.WriteLine(
					$"New Subscription created: {args.EventOrigin.Resource.Username}@{args.EventOrigin.Resource.Domain} Name:  {args.EventOrigin.Name} Ptr:{args.EventOrigin.NativePtr}");
				lock (_subscriptionList)
				{
					var dlgSub = new DialogSubscription() {DialogEvent = args.EventOrigin, State = SubscriptionState.Outgoing_Progress};
					_subscriptionList.Add(dlgSub);
				}
			}
		}

		/// <summary>
		/// Entries are matched by event reference, so every entry holding the destroyed event is
		/// removed.
		/// </summary>
		private void OnSubscriptionDestroyed(EventNotificationArgs args)
		{
			if (Account == null)
				return;

			if (Account.AccountID == args.AccountId)
			{
				Console.WriteLine($"Subscription destroyed: {args.EventOrigin.NativePtr}");
				lock (_subscriptionList)
				{
					_subscriptionList.RemoveAll(item => item.DialogEvent == args.EventOrigin);
				}
			}
		}

		/// <summary>
		/// Applies the unread count only when the MWI sender is this account's user and current
		/// domain. The count is set on the dispatcher thread, and the posted action checks Account
		/// again because it may be cleared before the action runs.
		/// </summary>
		private void LinphoneServiceOnMWIReceived(MWIEventArgs args)
		{
			if (Account == null)
			{
				return;
			}
			LOG.Debug($"[{Account.RegistrationUser}] MWI received: {Account.UnreadMessages}");

			if (args.EventOrigin.From.Username.Equals(Account.RegistrationUser) &&
			    args.EventOrigin.From.Domain.Equals(Account.DefaultDomain))
				if (ServiceManager.Instance.Dispatcher.Thread != System.Threading.Thread.CurrentThread)
					ServiceManager.Instance.Dispatcher.BeginInvoke(new Action(() =>
					{
						if (Account != null)
						{
							Account.UnreadMessages = args.UnreadMessages;
						}
					}));
				else
					Account.UnreadMessages = args.UnreadMessages;
			else return;
		}

		/// <summary>
		/// Enabling only schedules a register. Disabling resets the retry count, clears the default
		/// domain and flags the domain list for rebuild, so the next enable starts from the full
		/// list. It then drops subscriptions and schedules the unregister.
		/// </summary>
		private void OnAccountActivityChanged(object account, bool enabled)
		{
			var acc = account as Account;
			if (Account.AccountID == acc?.AccountID)
			{
				LOG.Info($"[{Account.RegistrationUser}] Account is {(enabled ? "enabled" : "disabled")}");

				if (enabled)
				{
					ScheduleRegisterTask();
				}
				else
				{
					RetryCount = 0;
					Account.DefaultDomain = "";
					_defaultDomainLoaded = true;
					ResetSubscriptionData(Account);
					ScheduleUnregisterTask();
				}
			}
		}

		/// <summary>
		/// Only the primary configuration pushes the account settings into the Linphone core when
		/// registration starts.
		/// </summary>
		private void LinphoneServiceOnRegistrationStartSucceeded(object sender, LinphoneConfiguration e)
		{
			if (!LinphoneConfig.Equals(e))
				return;

			if (LinphoneConfig.IsPrimary)
			{
				ServiceManager.Instance.ConfigureLinphoneCore(Account);
			}
		}

		/// <summary>
		/// A failed start cancels any pending register task and restarts the register guard. That
		/// guard then schedules the next attempt after 5 s. The failure is reported at once through
		/// RegistrationCompleted.
		/// </summary>
		private void LinphoneServiceOnRegistrationStartFailed(object sender, LinphoneConfiguration e)
		{
			if (!LinphoneConfig.Equals(e))
				return;

			LOG.Error($"[{Account.RegistrationUser}] REgistration Start Failed. {e.Username}@{e.ProxyHost}:{e.ProxyPort}");

			lock (lockRegister)
			{
				registerTaskTimer?.Stop();
			}
			StopRegistrationGuardTimer(true);

			RegistrationCompleted?.Invoke(this, new RegistrationCompletedEventArgs(true, false));
		}

		/// <summary>
		/// Drops reports for other accounts or other users. It then runs RegistrationChanged on the
		/// dispatcher thread, posting it when called from elsewhere.
		/// </summary>
		private void OnRegistrationChanged(ProxyConfig cfg, RegistrationState state, Reason reason, string accountId)
		{
			if (Account == null || !Account.AccountID.Equals(accountId))
			{
				LOG.Debug("This is not meant for me. " + cfg.IdentityAddress.Username + "@" +
				          cfg.IdentityAddress.Domain + ". MyACC: " + Account?.AccountID + " Rcv: " + accountId +
				          " Skip");
				return;
			}

			if (!cfg.IdentityAddress.Username.Equals(Account.RegistrationUser))
			{
				LOG.Debug("This is not meant for my user. " + cfg.IdentityAddress.Username + "@" +
				          cfg.IdentityAddress.Domain + ". Skip");
				return;
			}

			if (ServiceManager.Instance.Dispatcher.Thread != System.Threading.Thread.CurrentThread)
			{
				LOG.Debug($"[{Account.RegistrationUser}] " +
				          $"{cfg.IdentityAddress.Username}@{cfg.IdentityAddress.Domain}:{cfg.IdentityAddress.Port} " +
				          $"Registration Changed to {state}, Reason: {reason}");
				ServiceManager.Instance.Dispatcher.BeginInvoke(new Action(() => { RegistrationChanged(state, reason); }));
				return;
			}

			RegistrationChanged(state, reason);
		}

		/// <summary>
		/// Ignores results for other provisioning URIs. It detaches itself because
		/// RequestConfiguration attaches it again on each run. A missing line or a null
		/// configuration destroys the account; other failures and an empty SIP user leave the
		/// account unchanged.
		/// </summary>
		private void OnAutoProvisionCompleted(object sender, AutoProvisioningCompletedEventArgs e)
		{
			if (e.URI != Account.ProvisioningURI)
			{
				return;
			}
			_isAutoProvisionRunning = false;
			ServiceManager.Instance.AutoProvisionCompleted -= OnAutoProvisionCompleted;
			if (!e.IsSuccess)
			{
				if (e.ErrorReason == ExceptionType.LineNotFoundException)
				{
					LOG.Debug($"[{Account.RegistrationUser}] No such line, removing");
					DestroyAccount();
				}
				return;
			}

			if (e.LineConfiguration == null)
			{
				LOG.Debug($"[{Account.RegistrationUser}] Account not found, removing");
				LOG.Error($"[{Account.RegistrationUser}] AP Completed Invalid configuration");
				DestroyAccount();
				return;
			}

			if (string.IsNullOrEmpty(e.LineConfiguration.sip_auth_username))
			{
				LOG.Warn($"[{Account.RegistrationUser}] AP Completed Invalid registration user");
				return;
			}

			bool regInfoChanged = false;
			// A change of user, password or server port requires a fresh registration. Other
			// changes can be applied to the running registration.
			if (e.LineConfiguration.sip_auth_username != Account.RegistrationUser ||
			    e.LineConfiguration.sip_auth_password != Account.RegistrationPassword ||
			    e.LineConfiguration.sip_server_port != Account.ProxyPort)
			{
				regInfoChanged = true;
			}

			LOG.Info($"[{Account.RegistrationUser}] AP Completed {(_checkSyncRequested ? "with" : "without")} Check Sync ");

			// Subscriptions are dropped before UpdateAccountFromConfig copies the new values into
			// the account.
			if (LinphoneConfig.IsPrimary || regInfoChanged)
			{
				ResetSubscriptionData(Account);
			}

			e.LineConfiguration.UpdateAccountFromConfig(Account);

			ServiceManager.Instance.AccountService.Save();

			// Unregisters with _registerOnNetworkUp set and the domain cleared. The Cleared state
			// that follows then starts a new registration from the rebuilt domain list with the
			// new credentials.
			if (regInfoChanged)
			{
				_defaultDomainLoaded = true;
				_registerOnNetworkUp = true;
				_account.DefaultDomain = "";
				StopRegistrationGuardTimer(false);
				StopUnRegistrationGuardTimer(false);
				UnRegisterAccount();
				RetryCount = 0;
			}
			else if (LinphoneConfig.IsPrimary)
			{
				LOG.Info($"[{Account.RegistrationUser}] Update Core Settings");
				ServiceManager.Instance.LinphoneService.SetLineAppearance(Account.LineAppearance);
				ServiceManager.Instance.LinphoneService.UpdateMediaEncryption(Account.MandatorySecure,
					Account.MediaEncryptionType);
			}

			ConfigurationUpdated?.Invoke(this, Account);
		}

		/// <summary>
		/// Runs on the dispatcher thread, posting itself if needed. Going up only resets RetryCount
		/// and schedules nothing itself. Going down clears the domain, flags rebuild and
		/// re-register, stops both guards, drops subscriptions and unregisters.
		/// </summary>
		public void NetworkStateChanged(bool connected)
		{
			if (ServiceManager.Instance.Dispatcher.Thread != System.Threading.Thread.CurrentThread)
			{
				ServiceManager.Instance.Dispatcher.BeginInvoke((new Action(() => { NetworkStateChanged(connected); })));
				return;
			}

			_isNetworkConnected = connected;
			if (connected)
			{
				RetryCount = 0;
			}
			else
			{
				_defaultDomainLoaded = true;
				_registerOnNetworkUp = true;
				_account.DefaultDomain = "";
				StopRegistrationGuardTimer(false);
				StopUnRegistrationGuardTimer(false);
				ResetSubscriptionData(Account);
				UnRegisterAccount();
			}
		}

		/// <summary>
		/// On suspend, the unregister goes straight to LinphoneService without the unregister guard
		/// or _waitingForUnregister, so no guard timeout schedules a new registration. A Failed or
		/// Cleared state that arrives while suspended is handled in RegistrationChanged. Resume
		/// resets the retry count and schedules a register.
		/// </summary>
		public void PowerStateChanged(bool suspended)
		{
			_systemSuspended = suspended;
			if (_systemSuspended)
			{
				_defaultDomainLoaded = true;
				_account.DefaultDomain = "";
				StopRegistrationGuardTimer(false);
				StopUnRegistrationGuardTimer(false);
				ResetSubscriptionData(Account);
				Account.SipRegistrationState = RegistrationState.Progress;
				ServiceManager.Instance.LinphoneService.Unregister(LinphoneConfig);
			}
			else
			{
				RetryCount = 0;
				ScheduleRegisterTask();
			}
		}

		private void RegistrationGuardTimerOnTick(object sender, EventArgs e)
		{
			if (ServiceManager.Instance.Dispatcher.Thread != System.Threading.Thread.CurrentThread)
			{
				ServiceManager.Instance.Dispatcher.BeginInvoke((new Action(() =>
				{
					RegistrationGuardTimerOnTick(sender, e);
				})));
				return;
			}

			// The registrator may have been disposed while this tick was queued.
			if (Account == null)
				return;

			// The guard elapsed with no final answer, so the attempt counts as lost. Marking it
			// fired makes ScheduleRegisterTask restart RetryCount, and RegisterAccount moves on to
			// the next queued domain.
			LOG.Debug($"[{Account.RegistrationUser}] Registration Guard Timout. {Account.DefaultDomain}:{Account.DefaultPort}");

			StopRegistrationGuardTimer(false);
			_registrationGuardFired = true;
			ScheduleRegisterTask();
		}

		private void UnregistrationGuardTimerOnTick(object sender, EventArgs e)
		{
			if (ServiceManager.Instance.Dispatcher.Thread != System.Threading.Thread.CurrentThread)
			{
				ServiceManager.Instance.Dispatcher.BeginInvoke((new Action(() =>
				{
					UnregistrationGuardTimerOnTick(sender, e);
				})));
				return;
			}

			// The registrator may have been disposed while this tick was queued.
			if (Account == null)
				return;

			// No unregister answer arrived in 3 s. State None makes ScheduleRegisterTask reset the
			// retry count before the new register.
			LOG.Debug($"[{Account.RegistrationUser}] Unregister Guard Timeout");
			StopUnRegistrationGuardTimer(false);
			Account.SipRegistrationState = RegistrationState.None;
			ScheduleRegisterTask();
		}

		/// <summary>
		/// Both guards are stopped and set to null, so later calls to StopRegistrationGuardTimer
		/// and StopUnRegistrationGuardTimer skip them. Setting Account to null then disposes the
		/// task timers.
		/// </summary>
		public void Dispose()
		{
			LOG.Debug($"[{Account.RegistrationUser}] Account registrator disposed");
			if (_registrationGuardTimer != null)
			{
				_registrationGuardTimer.Stop();
				_registrationGuardTimer = null;
			}

			if (_unregisterGuardTimer != null)
			{
				_unregisterGuardTimer.Stop();
				_unregisterGuardTimer = null;
			}

			Account = null;
		}

		/// <summary>
		/// Does nothing while suspended or while a register task is already pending. Without
		/// network it only marks the account Failed. A state of None or a fired guard restarts the
		/// count, so only the first attempt of a cycle waits 200 ms and later ones wait 120000 ms.
		/// </summary>
		public void ScheduleRegisterTask()
		{
			if (_systemSuspended)
			{
				LOG.Debug($"[{Account.RegistrationUser}] System suspended. Skip registration");
				return;
			}
			lock (lockRegister)
			{
				if (registerTaskTimer?.Enabled ?? false)
				{
					LOG.Debug($"[{Account.RegistrationUser}] Already scheduled for register");
					return;
				}
				registerTaskTimer?.Stop();
			}

			if (!_isNetworkConnected)
			{
				LOG.Debug($"[{Account.RegistrationUser}] Network is unreachable. Skip registration");
				Account.SipRegistrationState = RegistrationState.Failed;
				return;
			}

			if (Account.SipRegistrationState == RegistrationState.None || _registrationGuardFired)
			{
				RetryCount = 0;
			}

			RetryCount += 1;
			CreateRegisterTask(RetryCount > 1 ? 120000 : REGISTER_TIMEOUT);
		}

		/// <summary>
		/// Replaces any pending unregister with a new one that runs after 50 ms.
		/// </summary>
		private void ScheduleUnregisterTask()
		{
			DestroyUnregisterTaskTimer();

			if (!_isNetworkConnected)
			{
				LOG.Debug($"[{Account.RegistrationUser}] Network is unreachable. Skip unregister");
				Account.SipRegistrationState = RegistrationState.Failed;
				return;
			}
			CreateUnregisterTask(50);
		}

		/// <summary>
		/// Picks the domain for this attempt, persists it, arms the register guard and sends
		/// Register with a fully refilled LinphoneConfig. A disabled account is set to None instead
		/// and flagged for a domain rebuild.
		/// </summary>
		private void RegisterAccount()
		{
			if (Account == null)
				return;

			if (!Account.IsEnabled)
			{
				LOG.Warn($"[{_account.RegistrationUser}] Account is disabled: ");
				Account.SipRegistrationState = RegistrationState.None;
				_defaultDomainLoaded = true;
				_account.DefaultDomain = string.Empty;
				return;
			}



			// Rebuild: if the current default is in the list, it is used now and queued last.
			// Example: domains A, B, C with default B uses B, then queues A, C, B. Otherwise all
			// domains are queued and the first is used. Port 0 means the account's ProxyPort.
			// AvailableDomains needs at least one entry here, because Dequeue on an empty queue
			// throws.
			if (_defaultDomainLoaded)
			{
				_domainsQueue.Clear();

				var defDomain = _account.AvailableDomains.FirstOrDefault(d => d.Domain.Equals(_account.DefaultDomain));
				if (defDomain != null)
				{
					_account.DefaultDomain = defDomain.Domain;
					_account.DefaultPort = defDomain.Port == 0 ? _account.ProxyPort : defDomain.Port;
					DomainInfo defaultEntry = null;
					foreach (var d in _account.AvailableDomains)
					{
						if (d.Domain.Equals(_account.DefaultDomain))
						{
							defaultEntry = d;
						}
						else
						{
							LOG.Debug("Domain: " + d.Domain);
							_domainsQueue.Enqueue(d);
						}
					}
					if (defaultEntry != null)
					{
						_domainsQueue.Enqueue(defaultEntry);
						LOG.Debug("Domain: " + defaultEntry.Domain);
					}
				}
				else
				{
					foreach (var d in _account.AvailableDomains)
					{
						_domainsQueue.Enqueue(d);
					}
					var nextDomain = _domainsQueue.Dequeue();
					_account.DefaultDomain = nextDomain.Domain;
					_account.DefaultPort = nextDomain.Port == 0 ? _account.ProxyPort : nextDomain.Port;
				}

				// Later attempts rotate through the queue instead of rebuilding it.
				_defaultDomainLoaded = false;
			}
			else
			{
				lock (_domainsQueue)
				{
					// When a full rotation is used up, the queue is refilled in list order and the
					// rotation starts over.
					if (_domainsQueue.Count == 0)
					{
						foreach (var d in _account.AvailableDomains)
						{
							_domainsQueue.Enqueue(d);
						}
					}
				}
				DomainInfo nextDomain;
				lock(_domainsQueue)
				{
					nextDomain = _domainsQueue.Dequeue();
				}
				_account.DefaultDomain = nextDomain.Domain;
				_account.DefaultPort = nextDomain.Port == 0 ? _account.ProxyPort : nextDomain.Port;
			}

			// Saves the chosen domain and port with the account data.
			ServiceManager.Instance.AccountService.Save();
			LOG.Info($"[{_account.RegistrationUser}] Using default domain {_account.DefaultDomain}:{_account.DefaultPort}");

			LOG.Info($"[{_account.RegistrationUser}] Registering account.  {Account.RegistrationUser}@{Account.DefaultDomain}");
			LOG.Debug($"[{Account.RegistrationUser}] Start Registration Guard Timer");
			// The guard is armed before Register, so a lost answer leads to a retry 5 s later.
			if (_registrationGuardTimer != null) _registrationGuardTimer.Start();
			_registrationGuardFired = false;

			_waitingForRegister = true;
			_waitingForUnregister = false;

			Account.ProxyHost = Account.DefaultDomain;
			LinphoneConfig.AccountId = Account.AccountID;
			LinphoneConfig.ProxyHost = Account.DefaultDomain;
			LinphoneConfig.ProxyPort = Account.DefaultPort == 0 ? Account.ProxyPort : Account.DefaultPort;
			LinphoneConfig.AuthID = Account.AuthID;
			LinphoneConfig.Realm = Account.Realm;
			LinphoneConfig.Username = Account.RegistrationUser;
			LinphoneConfig.DisplayName = Account.DisplayName;
			LinphoneConfig.Password = Account.RegistrationPassword;

			// Equals is case-sensitive, so a value such as "tcp" is also replaced by UDP. The
			// replacement is what goes into LinphoneConfig.
			if (new[] {"UDP", "TCP", "DTLS", "TLS"}.All(transportString => !Account.Transport.Equals(transportString)))
			{
				// This should never happen. It ensures no wrong value is specified. Otherwise linphone crashes
				Account.Transport = "UDP";
			}

			LinphoneConfig.Transport = Account.Transport;

			LinphoneConfig.EnableSTUN = Account.EnableSTUN;
			LinphoneConfig.STUNAddress = Account.STUNAddress;
			LinphoneConfig.STUNPort = (int) Account.STUNPort;
			LinphoneConfig.EnableAVPF = Account.EnableAVPF;
			// SipExpirationTime values of zero or below fall back to 1800.
			LinphoneConfig.Expires = Account.SipExpirationTime > 0 ? Account.SipExpirationTime : 1800;

			List<string> lanList = new List<string>();
			lanList.Add("192.168.");
			lanList.Add("172.30.");
			lanList.Add("172.28.");
			lanList.Add("172.40.");
			// The private 172.16.0.0/12 block.
			for (int i = 16; i < 32; i++) lanList.Add("172." + i + ".");
			lanList.Add("10.");
			// A domain that looks like a private address skips the outbound proxy. These are plain
			// string prefix tests.
			bool isWan = true;
			foreach (var s in lanList)
			{
				if (Account.DefaultDomain.StartsWith(s))
				{
					isWan = false;
					break;
				}
			}

			// LinphoneConfig is reused between attempts, so the address is cleared for LAN
			// domains, and for accounts without an outbound proxy, to stop a previous proxy from
			// carrying over.
			if (isWan && Account.UseOutboundProxy)
			{
				LinphoneConfig.OutboundProxyAddress = Account.OutboundProxyAddress;
				LinphoneConfig.OutboundProxyPort = Account.OutboundProxyPort;
			}
			else LinphoneConfig.OutboundProxyAddress = string.Empty;

			// Set to Progress before Register so the first state report is compared against
			// Progress, not against the old state.
			Account.SipRegistrationState = RegistrationState.Progress;
			ServiceManager.Instance.LinphoneService.Register(LinphoneConfig);
		}

		/// <summary>
		/// Handles only the tracked presence event. None, Error and Cleared drop its tuple id and
		/// event reference, and ResetSubscriptionData then unsubscribes a null event.
		/// </summary>
		internal void OnPublishStateChanged(Event eventOrigin, PublishState state)
		{
			if (PresencePublication.PresenceEvent == eventOrigin)
			{
				PresencePublication.State = state;

				switch (state)
				{
					case PublishState.Progress:
						break;
					case PublishState.Ok:
						break;
					case PublishState.None:
					case PublishState.Error:
					case PublishState.Cleared:
						PresencePublication.TupleId = null;
						PresencePublication.PresenceEvent = null;
						break;
				}
			}
		}

		/// <summary>
		/// Looks the subscription up by event reference. The matching MPK item is one whose Value
		/// equals the resource username, and only dialog events match. Active copies the state to
		/// it. Terminated or Error clears its dialog display, then removes the entry and logs what
		/// remains.
		/// </summary>
		internal void OnSubscriptionStateChanged(Event eventOrigin, SubscriptionState state)
		{
			Console.WriteLine($"Sub State Changed: {eventOrigin.Name} {eventOrigin.Resource.Username}@{eventOrigin.Resource.Domain} {state}");
			lock (_subscriptionList)
			{
				var activeSub = _subscriptionList.Where(c => (c.DialogEvent == eventOrigin) && c.DialogEvent.Name == eventOrigin.Name).FirstOrDefault();
				if (activeSub != null)
				{
					var mpkSub = _account.MpkItems.Where(mpk => mpk.Value == eventOrigin.Resource.Username && eventOrigin.Name == "dialog").FirstOrDefault();
					activeSub.State = state;
					switch (state)
					{
						case SubscriptionState.None:
							break;
						case SubscriptionState.Outgoing_Initial:
							break;
						case SubscriptionState.Incoming_Received:
							break;
						case SubscriptionState.Outgoing_Progress:
							break;
						case SubscriptionState.Active:
							if (mpkSub != null)
								mpkSub.SubState = state;
							break;
						case SubscriptionState.Terminated:
						case SubscriptionState.Error:
							Console.WriteLine($"Subscription Terminated: {activeSub.DialogEvent.NativePtr} Removing from list ");
							if (mpkSub != null)
							{
								mpkSub.DlgState = DialogState.NotOccupied;
								mpkSub.Direction = DialogStateDirection.None;
								mpkSub.SubState = state;
							}
							_subscriptionList.Remove(activeSub);
							Console.WriteLine($"[{_account.RegistrationUser}] Total Subscription Count: {_subscriptionList.Count}");
							foreach (var v in _subscriptionList)
							{
								Console.WriteLine($"[{_account.RegistrationUser}] Sub: {v.DialogEvent.Name} {v.DialogEvent.Resource.Username}");
							}
							break;
					}
				}
			}
		}

		/// <summary>
		/// Matches by resource username and event name, whatever the entry's state, so a
		/// subscription still in progress also counts.
		/// </summary>
		internal bool AlreadySubscribed(string resource, string eventName)
		{
			bool exists = false;
			lock (_subscriptionList)
			{
				exists = _subscriptionList.Where(c => (c.DialogEvent.Resource.Username == resource) && c.DialogEvent.Name == eventName).FirstOrDefault() != null;
			}
			return exists;
		}

		/// <summary>
		/// Core state machine, run on the dispatcher thread. For a deleted account, Ok schedules
		/// the final unregister, Progress is ignored, and any other state raises
		/// ConfigurationUpdated so the owner can finish removal.
		/// </summary>
		private void RegistrationChanged(RegistrationState state, Reason reason)
		{
			if (Account == null)
			{
				return;
			}

			if (AccountIsDeleted)
			{
				switch (state)
				{
					case RegistrationState.Progress:
						break;
					case RegistrationState.Ok:
						ScheduleUnregisterTask();
						break;
					default:
						ConfigurationUpdated?.Invoke(this, Account);
						break;
				}
				return;
			}


			LOG.Info($"[{Account.RegistrationUser}] {_account.RegistrationUser}@{_account.DefaultDomain}:{_account.DefaultPort} " +
			         $"Registration Changed from {Account.SipRegistrationState} to {state}. ");


			var lastState = Account.SipRegistrationState;

			// A Progress report while already Ok, for example a registration refresh, is recorded
			// only when a register is pending, so a refresh leaves the account at Ok.
			if (lastState == RegistrationState.Ok)
			{
				if (state == RegistrationState.Progress)
				{
					if (_waitingForRegister || _waitingForRegister)
					{
						Account.SipRegistrationState = state;
					}
				}
				else
				{
					Account.SipRegistrationState = state;
				}
			}
			else
			{
				Account.SipRegistrationState = state;
			}
			RegistrationFailReason = reason;

			switch (state)
			{
				// Stops both guards and plays the connected sound once per transition. RefreshOp
				// is true when the account was already Ok, which lets listeners tell a refresh
				// from a new registration.
				case RegistrationState.Ok:
					StopRegistrationGuardTimer(false);
					StopUnRegistrationGuardTimer(false);
					_waitingForRegister = false;
					if (AccountIsDeleted)
					{
						ConfigurationUpdated?.Invoke(this, Account);
						return;
					}
					if (_playRegisterNotify)
					{
						_playRegisterNotify = false;
						_playUnregisterNotify = true;
						ServiceManager.Instance.SoundService.PlayConnectionChanged(true);
					}
					SignOutRequest = false;
					RetryCount = 0;
					RegistrationCompleted?.Invoke(this, new RegistrationCompletedEventArgs(true, true) {RefreshOp = lastState == RegistrationState.Ok});
					break;
				// Leaving Ok asks LinphoneService whether the network is still reachable. Each
				// Progress report restarts whichever guard is pending, giving the request another
				// full interval.
				case RegistrationState.Progress:
					if (lastState == RegistrationState.Ok)
					{
						_isNetworkConnected =
							ServiceManager.Instance.LinphoneService.IsNetworkReachable();
						LOG.Debug(
							$"[{Account.RegistrationUser}] Network is {(_isNetworkConnected ? "reachable" : "unreachable")}");
					}
					if (_waitingForRegister)
					{
						StopRegistrationGuardTimer(true);
					}
					if (_waitingForUnregister)
					{
						StopUnRegistrationGuardTimer(true);
					}
					break;
				// With reason None, a drop from Cleared schedules a normal register. A drop from
				// Ok only waits, unless the domain is empty, in which case it starts a 200 ms
				// task. Any other reason retries after 200 ms.
				case RegistrationState.None:
					if (_playUnregisterNotify)
					{
						ServiceManager.Instance.SoundService.PlayConnectionChanged(false);
						_playUnregisterNotify = false;
						_playRegisterNotify = true;
					}
					if (AccountIsDeleted)
					{
						ConfigurationUpdated?.Invoke(this, Account);
						return;
					}
					if (reason == Reason.None)
					{
						if (lastState == RegistrationState.Cleared)
						{
							ScheduleRegisterTask();
						}
						else if (lastState == RegistrationState.Ok)
						{
							_waitingForRegister = true;
							if (String.IsNullOrEmpty(_account.DefaultDomain))
								CreateRegisterTask(REGISTER_TIMEOUT);
						}
					}
					else
					{
						CreateRegisterTask(REGISTER_TIMEOUT);
					}
					break;
				// While suspended, the failure is reported as an unregistration. Otherwise it is
				// reported with RegistrationCompleted. Forbidden and Unauthorized wait 30 s and
				// set ErrorMessage; other reasons retry after 200 ms and reset the state to None.
				// Without network, nothing is scheduled.
				case RegistrationState.Failed:
					_waitingForUnregister = false;
					_waitingForRegister = false;
					if (_playUnregisterNotify)
					{
						ServiceManager.Instance.SoundService.PlayConnectionChanged(false);
						_playUnregisterNotify = false;
						_playRegisterNotify = true;
					}
					if (AccountIsDeleted)
					{
						ConfigurationUpdated?.Invoke(this, Account);
						return;
					}
					if (_systemSuspended)
					{
						UnregistrationCompleted?.Invoke(this, new RegistrationCompletedEventArgs(false, true));
						return;
					}

					StopRegistrationGuardTimer(false);
					if (_isNetworkConnected)
					{
						StopUnRegistrationGuardTimer(false);
						RegistrationCompleted?.Invoke(this, new RegistrationCompletedEventArgs(true, false));
						int timeout;
						switch (reason)
						{
							case Reason.Forbidden:
								timeout = 30000;
								ErrorMessage = "Please check your device configuration";
								break;
							case Reason.Unauthorized:
								timeout = 30000;
								ErrorMessage = "Please check your username and password";
								break;
							default:
								timeout = REGISTER_TIMEOUT;
								Account.SipRegistrationState = RegistrationState.None;
								break;
						}
						if (Account.IsEnabled)
						{
							CreateRegisterTask(timeout);
						}
					}
					else
					{
						LOG.Debug($"[{Account.RegistrationUser}] Network is Disconnected");
					}
					break;
				// A re-register is needed when the register guard fired with no unregister
				// pending, or when a network loss or credential change asked for one. The account
				// is then marked Failed and retried after 200 ms. Otherwise this is a completed
				// sign-out. All three flags are cleared either way.
				case RegistrationState.Cleared:
					if (_playUnregisterNotify)
					{
						ServiceManager.Instance.SoundService.PlayConnectionChanged(false);
						_playUnregisterNotify = false;
						_playRegisterNotify = true;
					}
					if (AccountIsDeleted)
					{
						ConfigurationUpdated?.Invoke(this, Account);
						return;
					}
					if (_systemSuspended)
						break;

					if ((_registrationGuardFired && !_waitingForUnregister) || _registerOnNetworkUp)
					{
						Account.SipRegistrationState = RegistrationState.Failed;
						CreateRegisterTask(REGISTER_TIMEOUT);
					}
					else
					{
						StopRegistrationGuardTimer(false);
						StopUnRegistrationGuardTimer(false);
						UnregistrationCompleted?.Invoke(this, new RegistrationCompletedEventArgs(false,true));
					}
					_waitingForUnregister = false;
					_waitingForRegister = false;
					_registerOnNetworkUp = false;
					break;
				default:
					break;
			}
		}

		/// <summary>
		/// Creates the timer on first use, otherwise stops it, so the new interval replaces a
		/// pending one.
		/// </summary>
		private void CreateUnregisterTask(int timeout)
		{
			if (unregisterTaskTimer == null)
			{
				unregisterTaskTimer = new Timer();
				unregisterTaskTimer.Elapsed += OnUnregistrationTaskTick;
			}
			else
			{
				unregisterTaskTimer.Stop();
			}
			unregisterTaskTimer.AutoReset = false;
			unregisterTaskTimer.Interval = timeout;
			unregisterTaskTimer.Start();
			LOG.Debug($"[{Account.RegistrationUser}] Schedule unregister task after {timeout} msec.");
		}

		/// <summary>
		/// Runs on the dispatcher thread and disposes its timer first. It unregisters only from
		/// Progress or Ok. From any other state there is nothing to unregister, so a deleted
		/// account goes straight to ConfigurationUpdated.
		/// </summary>
		private void OnUnregistrationTaskTick(object sender, ElapsedEventArgs e)
		{
			if (ServiceManager.Instance.Dispatcher.Thread != System.Threading.Thread.CurrentThread)
			{
				ServiceManager.Instance.Dispatcher.BeginInvoke(new Action(() =>
				{
					OnUnregistrationTaskTick(sender, e);
				}));
				return;
			}

			LOG.Debug($"[{Account.RegistrationUser}] Unregistration scheduler timeout. REgister state = {Account.SipRegistrationState}");
			DestroyUnregisterTaskTimer();

			if (!_isNetworkConnected)
			{
				LOG.Info($"Network is unreachable. Skip unregister");
				Account.SipRegistrationState = RegistrationState.Failed;
				return;
			}

			switch (Account.SipRegistrationState)
			{
				case RegistrationState.Progress:
				case RegistrationState.Ok:
					UnRegisterAccount();
					break;
				default:
					if (AccountIsDeleted)
						ConfigurationUpdated?.Invoke(this, Account);
					break;
			}
		}

		private void DestroyUnregisterTaskTimer()
		{
			if (unregisterTaskTimer == null) return;

			unregisterTaskTimer.Stop();
			unregisterTaskTimer.Dispose();
			unregisterTaskTimer = null;
		}

		/// <summary>
		/// The latest call wins: example, a pending 30000 ms retry followed by a call with 200
		/// fires after 200 ms. Only Stop and Start are used, so the timer object and its handler
		/// are kept.
		/// </summary>
		private void CreateRegisterTask(int timeout)
		{
			if (registerTaskTimer == null)
			{
				lock (lockRegister)
				{
					registerTaskTimer = new Timer();
					registerTaskTimer.Elapsed += OnRegistrationTaskTick;
				}
			}
			else
			{
				lock (lockRegister)
				{
					registerTaskTimer.Stop();
				}
			}
			lock (lockRegister)
			{
				registerTaskTimer.AutoReset = false;
				registerTaskTimer.Interval = timeout;
				registerTaskTimer.Start();
			}
			LOG.Debug($"[{Account.RegistrationUser}] Schedule register task after {timeout} msec. ");
		}

		/// <summary>
		/// Runs on the dispatcher thread. It stops the reused timer, counts the attempt and
		/// registers. This extra increment is why attempts after the first in a cycle use the
		/// 120000 ms delay.
		/// </summary>
		private void OnRegistrationTaskTick(object sender, ElapsedEventArgs e)
		{
			if (ServiceManager.Instance.Dispatcher.Thread != System.Threading.Thread.CurrentThread)
			{
				ServiceManager.Instance.Dispatcher.BeginInvoke(new Action(() =>
				{
					OnRegistrationTaskTick(sender, e);
				}));
				return;
			}


			LOG.Debug($"[{Account.RegistrationUser}] Sender {sender.GetHashCode()} Registration scheduler timeout. REgister state = " +
			          Account.SipRegistrationState);

			lock (registerTaskTimer)
			{
				registerTaskTimer.Stop();
			}
			RetryCount += 1;
			RegisterAccount();
		}

		/// <summary>
		/// After this, the next CreateRegisterTask builds and wires a new timer.
		/// </summary>
		private void DestroyRegisterTaskTimer()
		{
			if (registerTaskTimer == null) return;
			lock (registerTaskTimer)
			{
				registerTaskTimer.Stop();
				registerTaskTimer.Dispose();
				registerTaskTimer = null;
			}
		}

		/// <summary>
		/// Attaches the completion handler once per run; OnAutoProvisionCompleted detaches it when
		/// the result for this URI arrives. The flag drops repeat requests until then.
		/// </summary>
		internal void RequestConfiguration()
		{
			if (_isAutoProvisionRunning)
			{
				LOG.Info($"[{Account.RegistrationUser} Auto Provisioning is already running.");
				return;
			}
			ServiceManager.Instance.AutoProvisionCompleted += OnAutoProvisionCompleted;
			_isAutoProvisionRunning = true;
			ServiceManager.Instance.StartAutoProvision(Account.ProvisioningURI);
		}

		/// <summary>
		/// Disables the account and flags it deleted. After 2 s on the dispatcher thread, it either
		/// unregisters directly, because UnRegisterAccount now returns early, or raises
		/// ConfigurationUpdated. The resulting state change ends in ConfigurationUpdated through
		/// RegistrationChanged.
		/// </summary>
		private void DestroyAccount()
		{
			Account.IsEnabled = false;
			AccountIsDeleted = true;
			deleteAccountTimer = new Timer(2000) {AutoReset = false};
			// The timer elapses on a pool thread; the teardown runs on the dispatcher's thread.
			deleteAccountTimer.Elapsed += (o, args) => ServiceManager.Instance.Dispatcher.BeginInvoke(new Action(() =>
			{
				deleteAccountTimer.Dispose();
				LOG.Debug($"[{Account.RegistrationUser}] Destroying account timeout {Account.SipRegistrationState}");
				switch (Account.SipRegistrationState)
				{
					case RegistrationState.Progress:
					case RegistrationState.Ok:
						Account.SipRegistrationState = RegistrationState.Progress;
						ServiceManager.Instance.LinphoneService.Unregister(LinphoneConfig);
						break;
					default:
						ConfigurationUpdated?.Invoke(this, Account);
						break;
				}
			}));
			deleteAccountTimer.Start();
		}

		internal void RequestPhonebook()
		{
			var uri = new Uri(Account.ProvisioningURI);
			var domain = string.Empty;
			if (uri.Segments.Length > 0)
			{
				domain = uri.Segments[uri.Segments.Length - 1];
			}
			var phonebookUri = string.Format("{0}://{1}:{2}/api/v1/phonebook/request", uri.Scheme, uri.Host, uri.Port);
			ServiceManager.Instance.DownloadPhonebook(phonebookUri, domain, Account);
		}

		/// <summary>
		/// With restart false, the guard is stopped if it is running. With restart true, it is
		/// stopped and started again, so it counts a full 5 s from now, and it is also started when
		/// it was idle.
		/// </summary>
		private void StopRegistrationGuardTimer(bool restart)
		{
			if (_registrationGuardTimer != null)
			{
				lock (_registrationGuardTimer)
				{
					if (_registrationGuardTimer.Enabled)
					{
						LOG.Debug($"[{Account.RegistrationUser}] {(restart ? "Restart" : "Stop")} registration guard timer");
						if (_registrationGuardTimer != null) _registrationGuardTimer.Stop();
					}
					if (restart)
						_registrationGuardTimer?.Start();
				}
			}
		}

		/// <summary>
		/// Same contract as StopRegistrationGuardTimer, applied to the 3 s unregister guard.
		/// </summary>
		private void StopUnRegistrationGuardTimer(bool restart)
		{
			if (_unregisterGuardTimer != null)
			{
				lock (_unregisterGuardTimer)
				{
					if (_unregisterGuardTimer?.Enabled ?? false)
					{
						LOG.Debug($"[{Account.RegistrationUser}] {(restart ? "Restart" : "Stop")} unregister guard timer");
						if (_unregisterGuardTimer != null) _unregisterGuardTimer.Stop();
					}
					if (restart)
						_unregisterGuardTimer?.Start();
				}
			}
		}

		/// <summary>
		/// Does nothing once the account is deleted. Otherwise it arms the unregister guard and
		/// marks the account Progress before calling Unregister, so RegistrationChanged sees a
		/// pending unregister.
		/// </summary>
		internal void UnRegisterAccount()
		{
			if (AccountIsDeleted)
			{
				return;
			}
			LOG.Debug($"[{Account.RegistrationUser}] Start UnRegistration Timer");
			_waitingForUnregister = true;
			_unregisterGuardTimer.Start();

			Account.SipRegistrationState = RegistrationState.Progress;
			ServiceManager.Instance.LinphoneService.Unregister(LinphoneConfig);
		}

		/// <summary>
		/// Clears the MPK indicators and the unread count, then unsubscribes every dialog
		/// subscription and the presence event. Entries are not removed here; they leave the list
		/// through OnSubscriptionDestroyed or a Terminated or Error state change.
		/// </summary>
		public void ResetSubscriptionData(Account account)
		{
			foreach (var v in account.MpkItems)
			{
				v.DlgState = DialogState.NotOccupied;
				v.Direction = DialogStateDirection.None;
			}
			account.UnreadMessages = 0;

			lock (_subscriptionList)
			{
				foreach (var t in _subscriptionList)
				{
					ServiceManager.Instance.LinphoneService.UnsubscribeFromService(t.DialogEvent, Account);
				}
			}

			ServiceManager.Instance.LinphoneService.UnsubscribeFromService(PresencePublication.PresenceEvent, Account);
		}

		/// <summary>
		/// Forgets the presence event only when it belongs to this account.
		/// </summary>
		private void OnPublishDestroyed(EventNotificationArgs args)
		{
			if (Account.AccountID != args.AccountId)
				return;

			if (PresencePublication.AccountId == args.AccountId)
			{
				PresencePublication.TupleId = null;
				PresencePublication.PresenceEvent = null;
			}
		}

		/// <summary>
		/// Keeps the created publication so that OnPublishStateChanged can match it by event
		/// reference and ResetSubscriptionData can unsubscribe it.
		/// </summary>
		private void OnPublishCreated(EventNotificationArgs args)
		{
			if (Account.AccountID != args.AccountId)
				return;

			PresencePublication.AccountId = args.AccountId;
			PresencePublication.TupleId = args.TupleId;
			PresencePublication.PresenceEvent = args.EventOrigin;
		}

		/// <summary>
		/// Wires every handler this class relies on. Without this call, no registration state
		/// change, MWI, notify or subscription event reaches it.
		/// </summary>
		public void SubscribeForEvents()
		{
			var ls = ServiceManager.Instance.LinphoneService;

			ServiceManager.Instance.AccountService.OnAccountActivityChanged += OnAccountActivityChanged;

			ls.RegistrationStartFailed += LinphoneServiceOnRegistrationStartFailed;
			ls.RegistrationStartSucceeded += LinphoneServiceOnRegistrationStartSucceeded;

			ls.OnMWIReceivedEvent += LinphoneServiceOnMWIReceived;
			ls.NotifyReceivedEvent += LinphoneServiceOnNotifyReceived;
			ls.RegistrationStateChangedEvent += OnRegistrationChanged;
			ls.SubscriptionCreatedEvent += OnSubscriptionCreated;
			ls.SubscriptionDestroyedEvent += OnSubscriptionDestroyed;
			ls.PublishCreatedEvent += OnPublishCreated;
			ls.PublishDestroyedEvent += OnPublishDestroyed;
		}

		/// <summary>
		/// Detaches exactly the handlers that SubscribeForEvents attached.
		/// </summary>
		public void UnsubscribeEvents()
		{
			var ls = ServiceManager.Instance.LinphoneService;

			ServiceManager.Instance.AccountService.OnAccountActivityChanged -= OnAccountActivityChanged;

			ls.RegistrationStartFailed -= LinphoneServiceOnRegistrationStartFailed;
			ls.RegistrationStartSucceeded -= LinphoneServiceOnRegistrationStartSucceeded;

			ls.OnMWIReceivedEvent -= LinphoneServiceOnMWIReceived;
			ls.NotifyReceivedEvent -= LinphoneServiceOnNotifyReceived;
			ls.RegistrationStateChangedEvent -= OnRegistrationChanged;
			ls.SubscriptionCreatedEvent -= OnSubscriptionCreated;
			ls.SubscriptionDestroyedEvent -= OnSubscriptionDestroyed;
			ls.PublishCreatedEvent -= OnPublishCreated;
			ls.PublishDestroyedEvent -= OnPublishDestroyed;
		}

		public void UpdateNotifications()
		{
		}
	}
}
