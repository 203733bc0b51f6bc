/*
 * Abstract base that the host program implements to give each service its storage paths, the other
 * services and the WPF Dispatcher; services such as SoundService take it in their constructor and
 * read its members when they need them.
 */
using System.Windows.Threading;
using com.daldator.eqall.core.Interfaces;
using com.daldator.eqall.core.Model;

namespace com.daldator.eqall.core.Services
{
    /// <summary>
    /// What the services get from the program: storage paths, the other services and the UI
    /// dispatcher.
    /// </summary>
    public abstract class ServiceManagerBase
    {
        public abstract string ContactsPicturesPath { get; }
        public abstract string CallRecordingsPath { get; }

        public abstract string BuildStoragePath(string folder);
        public abstract string BuildDataPath(Account account, string folder);
        public abstract string BuildContactsCachePath(string filename);

        public abstract IConfigurationService ConfigurationService { get; }
        public abstract IContactsService ContactService { get; }
        public abstract IChatService ChatService { get; }
        public abstract IHistoryService HistoryService { get; }
        public abstract ISoundService SoundService { get; }
        public abstract IAccountService AccountService { get; }
        /// <summary>
        /// SoundService casts this to the concrete LinphoneService to reach its Core, so returning
        /// any other ILinphoneService leaves every sound silent.
        /// </summary>
        public abstract ILinphoneService LinphoneService { get; }

        public abstract Dispatcher Dispatcher { get; }
    }
}
