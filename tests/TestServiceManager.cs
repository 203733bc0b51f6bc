using com.daldator.eqall.core.Enums;
using com.daldator.eqall.core.Interfaces;
using com.daldator.eqall.core.Model;
using com.daldator.eqall.core.Services;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Threading;
using Xunit;

namespace com.daldator.eqall.tests
{
    /// <summary>
    /// A ServiceManagerBase whose storage lives in a temp folder. A second instance made with the
    /// same root sees what the first one stored (a restart).
    /// </summary>
    public class TestServiceManager : ServiceManagerBase, IDisposable
    {
        private IConfigurationService _configurationService;
        private IContactsService _contactService;
        private IChatService _chatService;
        private IHistoryService _historyService;
        private ISoundService _soundService;
        private IAccountService _accountService;
        private ILinphoneService _linphoneService;
        private readonly Dispatcher _dispatcher = Dispatcher.CurrentDispatcher;

        public string Root { get; }

        public TestServiceManager(string root = null)
        {
            Root = root ?? Path.Combine(Path.GetTempPath(), "eQallTests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Root);
        }

        public override string ContactsPicturesPath => Directory.CreateDirectory(Path.Combine(Root, "Contacts")).FullName;

        public override string CallRecordingsPath => Directory.CreateDirectory(Path.Combine(Root, "Recordings")).FullName;

        public override string BuildStoragePath(string folder) => Path.Combine(Root, folder);

        public override string BuildDataPath(Account account, string folder)
        {
            if (account == null)
                return BuildStoragePath(folder);
            return Path.Combine(Directory.CreateDirectory(Path.Combine(Root, account.RegistrationUser + "@" + account.DefaultDomain)).FullName, folder);
        }

        public override string BuildContactsCachePath(string filename) => Path.Combine(ContactsPicturesPath, filename);

        public override IConfigurationService ConfigurationService => _configurationService ?? (_configurationService = new XmlConfigurationService(this, true));

        public override IContactsService ContactService => _contactService ?? (_contactService = new ContactService(this));

        public override IChatService ChatService => _chatService ?? (_chatService = new ChatsService(this));

        public override IHistoryService HistoryService => _historyService ?? (_historyService = new HistoryService(this));

        public override ISoundService SoundService => _soundService ?? (_soundService = new SoundService(this));

        public override IAccountService AccountService => _accountService ?? (_accountService = new AccountService(this));

        public override ILinphoneService LinphoneService => _linphoneService ?? (_linphoneService = new LinphoneService(this));

        public override Dispatcher Dispatcher => _dispatcher;

        /// <summary>
        /// Stores the lines given as the text of Accounts.xml, loads them and registers each with
        /// the started engine stand-in (the first as the primary line), and waits until all are
        /// registered; returns the stand-in, which plays the far end.
        /// </summary>
        public SipEngine.Core RegisterLines(string accountsXml)
        {
            File.WriteAllText(BuildStoragePath("Accounts.xml"), accountsXml);
            AccountService.Start();
            var lines = AccountService.GetAccountsList();
            foreach (var line in lines)
            {
                LinphoneService.Register(new LinphoneConfiguration { AccountId = line.AccountID, IsPrimary = line == lines[0], Username = line.RegistrationUser, ProxyHost = line.DefaultDomain, ProxyPort = 5060 });
            }
            var core = ((LinphoneService)LinphoneService).Core;
            Assert.True(SpinWait.SpinUntil(() => core.Proxies.Count(p => p.State == SipEngine.RegistrationStatus.Ok) == lines.Count, 5000));
            return core;
        }

        /// <summary>Deletes the temp folder (the services are not stopped).</summary>
        public void Dispose()
        {
            try
            {
                Directory.Delete(Root, true);
            }
            catch (IOException)
            {
            }
        }
    }

    /// <summary>
    /// A TestServiceManager with its LinphoneService over the engine stand-in, started; every call
    /// state it reports is queued. RegisterLine stores the line "line1" (100 at pbx.example) and
    /// registers it.
    /// </summary>
    public abstract class EngineTest : IDisposable
    {
        protected readonly TestServiceManager _sm = new TestServiceManager();
        protected readonly LinphoneService _svc;
        private readonly BlockingCollection<Tuple<Call, CallState>> _states = new BlockingCollection<Tuple<Call, CallState>>();

        protected EngineTest()
        {
            _svc = (LinphoneService)_sm.LinphoneService;
            _svc.CallStateChangedEvent += c => _states.Add(Tuple.Create(c, c.CallState));
            _svc.Start();
        }

        public void Dispose()
        {
            _svc.Stop();
            _sm.Dispose();
        }

        protected SipEngine.Core Engine => _svc.Core;

        /// <summary>The stored line, once RegisterLine has run.</summary>
        protected Account Line { get; private set; }

        protected void RegisterLine()
        {
            _sm.RegisterLines("<Accounts><Account><AccountID>line1</AccountID><RegistrationUser>100</RegistrationUser>" +
                "<DefaultDomain>pbx.example</DefaultDomain><DefaultPort>5060</DefaultPort><IsEnabled>true</IsEnabled></Account></Accounts>");
            Line = _sm.AccountService.FindAccount("line1");
        }

        internal static T Take<T>(BlockingCollection<T> queue)
        {
            T item;
            Assert.True(queue.TryTake(out item, 5000), "timed out");
            return item;
        }

        /// <summary>Skips states until the wanted one; returns the call and every state seen on the way.</summary>
        protected Call WaitFor(CallState state, List<CallState> seen = null)
        {
            while (true)
            {
                var s = Take(_states);
                seen?.Add(s.Item2);
                if (s.Item2 == state)
                    return s.Item1;
            }
        }
    }
}
