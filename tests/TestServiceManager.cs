using com.daldator.eqall.core.Interfaces;
using com.daldator.eqall.core.Model;
using com.daldator.eqall.core.Services;
using System;
using System.IO;
using System.Windows.Threading;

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
}
