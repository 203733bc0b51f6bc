using System;
using System.IO;
using System.Windows;
using com.daldator.eqall.core.Model;
using com.daldator.eqall.windows.Services;
using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Layout;

namespace com.daldator.eqall.windows
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(App));

        private MainWindow _mainWindow;

        /// <summary>
        /// The primary line. ServiceManager sets it when the accounts are loaded or the default
        /// changes; MainWindow sets it when it applies a new default.
        /// </summary>
        public static Account DefaultAccount { get; set; }

        /// <summary>
        /// Set while the main window closes, so the hidden child windows really close.
        /// </summary>
        public static bool AllowDestroyWindows { get; set; }

        public static string DefaultDomain => DefaultAccount?.DefaultDomain;

        /// <summary>
        /// Initialize hooks the service start chain and must run before the main window, whose
        /// constructor already starts the contact service. The window subscribes its view models
        /// before Start lets the services produce events.
        /// </summary>
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            ConfigureLogging();
            LOG.Info("eQall starting");

            ServiceManager.Instance.Initialize();
            _mainWindow = new MainWindow();
            _mainWindow.Show();
            // Attached after Initialize, so ServiceManager has set DefaultAccount before the
            // window applies it.
            ServiceManager.Instance.AccountService.ServiceStarted += OnAccountsStarted;
            ServiceManager.Instance.Start();
        }

        private void OnAccountsStarted(object sender, EventArgs e)
        {
            ServiceManager.Instance.AccountService.ServiceStarted -= OnAccountsStarted;
            Dispatcher.BeginInvoke(new Action(_mainWindow.InitializeMainWindow));
        }

        /// <summary>
        /// Logs go to eQall.log in the application data folder, where "view logs" and
        /// "send logs" read them. The minimal lock lets them read it while it is written.
        /// </summary>
        private static void ConfigureLogging()
        {
            var layout = new PatternLayout("%date [%thread] %-5level %logger - %message%newline");
            layout.ActivateOptions();
            var appender = new FileAppender
            {
                File = Path.Combine(ServiceManager.Instance.ApplicationDataPath, "eQall.log"),
                AppendToFile = true,
                LockingModel = new FileAppender.MinimalLock(),
                Layout = layout
            };
            appender.ActivateOptions();
            BasicConfigurator.Configure(appender);
        }
    }
}
