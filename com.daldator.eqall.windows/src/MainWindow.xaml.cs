/*
 * Hosts the application's main screen and ties its child controls, the tray icon, popup
 * notifications, the video and MPK windows and the service layer to one MainControllerViewModel.
 * The constructor creates the view model, gives each control its own sub-model, creates the video
 * window and builds the tray menu. OnLoaded subscribes to call and chat events, and
 * InitializeMainWindow subscribes to service errors and account changes and then applies the
 * current default account. OnClosing sets App.AllowDestroyWindows so that visibility handlers stop
 * writing into the models, then stops the services. OnClosed disposes the tray icon, removes the
 * subscriptions and shuts the application down.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using com.daldator.eqall.core;
using com.daldator.eqall.core.Enums;
using com.daldator.eqall.core.Interfaces;
using com.daldator.eqall.core.Model;
using com.daldator.eqall.core.Services;
using com.daldator.eqall.windows.Args;
using com.daldator.eqall.windows.CustomControls;
using com.daldator.eqall.windows.Enums;
using com.daldator.eqall.windows.Model;
using com.daldator.eqall.windows.Utilities;
using com.daldator.eqall.windows.ViewModel;
using com.daldator.eqall.windows.Services;
using com.daldator.eqall.windows.Views;
using MahApps.Metro.Controls;
using MahApps.Metro.Controls.Dialogs;
using log4net;
using Timer = System.Timers.Timer;

namespace com.daldator.eqall.windows
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : ECallWindow
    {
        /// <summary>
        /// Tray icon whose context menu is built in the constructor. Its handlers are attached by
        /// menu index (0 open, 1 hide-when-minimized, 3 exit, 2 is the "-" separator), so
        /// reordering the items means updating those indices and the one in OnHideWhenMinimized. It
        /// is disposed in OnClosed.
        /// </summary>
        private System.Windows.Forms.NotifyIcon nIcon = new System.Windows.Forms.NotifyIcon();

        /// <summary>
        /// Console diagnostic timer that prints the view model's active and incoming render flags.
        /// Being a System.Timers.Timer, its Elapsed handler runs on a thread-pool thread, not the
        /// UI thread.
        /// </summary>
        private Timer debugTimer = new Timer();

        /// <summary>
        /// Runs on the UI dispatcher and is enabled at construction, so it calls OnCheckInactivity
        /// once a minute for the life of the window.
        /// </summary>
        private DispatcherTimer _activityTimer = new DispatcherTimer {Interval = TimeSpan.FromMinutes(1), IsEnabled = true};

        /// <summary>
        /// Created once in the constructor and then only shown or hidden, never recreated. Its
        /// visibility changes go to OnChildVisibilityChanged.
        /// </summary>
        private VideoView _videoWindow;

        /// <summary>
        /// Created lazily the first time MPK is switched on, then reused by showing and hiding it.
        /// </summary>
        private MpkWindow _mpkWindow;

        /// <summary>
        /// Mirrors the check state of the "Hide When Minimized" tray item. While true, minimizing
        /// removes the window from the taskbar. BringToFront puts it back.
        /// </summary>
        private bool _hideWhenMinimized;

        /// <summary>
        /// Flashes the window for an incoming call or new message. Stopped when a call is accepted,
        /// declined, connected, failed or terminated, or when a message popup is opened.
        /// </summary>
        private readonly FlashWindowHelper _flashWindowHelper = new FlashWindowHelper();

        /// <summary>
        /// Shows the incoming-call and new-message popups. The same instance later hides them by
        /// their view model when a call is accepted or terminated or a message is replied to.
        /// </summary>
        private readonly NotificationManager _notificationManager = new NotificationManager(null);

        private static readonly ILog LOG = LogManager.GetLogger(typeof(MainWindow));

        private readonly ILinphoneService _linphoneService;

        private readonly MainControllerViewModel _mainViewModel;

        /// <summary>
        /// Re-entry guard for OnResetToDefaultConfiguration. It is set before ResetConfiguration
        /// runs and cleared at its end.
        /// </summary>
        private bool defaultConfigRequest = false;

        /// <summary>
        /// Polling timer used by RemoveAccountData, which restarts it until the Linphone service
        /// reports stopped and then sets it to null.
        /// </summary>
        private Timer factoryCleanupTimer;

        /// <summary>
        /// Order matters here. Controls exist only after InitializeComponent, so each one gets its
        /// sub-model after that call. SubscribeForEvents and the call-event subscriptions follow
        /// once every model is bound.
        /// </summary>
        public MainWindow() : base(ECallWindowType.MAIN_VIEW)
        {
            _mainViewModel = new MainControllerViewModel();
            _linphoneService = ServiceManager.Instance.LinphoneService;
            InitializeComponent();
            DataContext = _mainViewModel;

            // Each child control is given its own sub-model explicitly instead of inheriting the
            // window's DataContext.
            ctrlHistory.SetDataContext(_mainViewModel.HistoryModel);
            ctrlContacts.SetDataContext(_mainViewModel.ContactsModel);
            ctrlChat.SetDataContext( _mainViewModel.ConversationsModel);
            ctrlComposing.SetDataContext(_mainViewModel.ChatMessagesModel);
            ctrlDialpad.SetDataContext( _mainViewModel.DialpadModel); 
            ctrlNotificationPanel.SetDataContext(_mainViewModel.ServiceNotificationModel);
            ctrlNavigation.SetDataContext(_mainViewModel.NavigationModel);
            ctrlSettings.SetDataContext(_mainViewModel.SettingsModel);
            ctrlAddContact.SetDataContext(_mainViewModel.ContactModel);
            ctrlCallScreen.SetDataContext(_mainViewModel.CallsModel);
            ctrlLocalContact.SetDataContext(_mainViewModel.DefaultContactModel);
            
            UpdateLayoutGridHeight(false);
            _mainViewModel.SubscribeForEvents();
            // The incoming-call control and, below, the video window listen to CallsModel
            // directly. OnClosed removes both subscriptions.
            ctrlIncomingScreen.SubscribeForCallsEvents(_mainViewModel.CallsModel);

            _videoWindow = new VideoView(_mainViewModel);
            // Hiding the video window therefore clears CallsModel.IsVideoWindowOn (see
            // OnChildVisibilityChanged).
            _videoWindow.IsVisibleChanged += OnChildVisibilityChanged;
            _videoWindow.SubscribeForCallsEvents(_mainViewModel.CallsModel);


            // Interval is in milliseconds, so the print runs once per second while the timer is
            // running.
            debugTimer.Interval = 1000;
            debugTimer.Elapsed += (sender, args) =>
            {
                Console.WriteLine($"Active {_mainViewModel.RenderActiveCall} Incoming = {_mainViewModel.RenderIncomingCall}");
            };

            _activityTimer.Tick += (OnCheckInactivity);


            var appIcon = Application
                        .GetResourceStream(new Uri("pack://application:,,,/eQall;component/Resources/ecall_main.ico")).Stream;
            nIcon.Icon = new Icon(appIcon);
            nIcon.Text = "eQall";

            // "-" produces a separator line in a WinForms menu, which is why index 2 gets no
            // handler.
            nIcon.ContextMenu = new System.Windows.Forms.ContextMenu(new System.Windows.Forms.MenuItem[] {
                new System.Windows.Forms.MenuItem("Open eQall")
                {
                    // The default item is drawn in bold in the tray menu.
                    DefaultItem = true
                },
                new System.Windows.Forms.MenuItem("Hide When Minimized")
                ,
                new System.Windows.Forms.MenuItem("-"),
                new System.Windows.Forms.MenuItem("Exit eQall")
            });
            nIcon.ContextMenu.MenuItems[0].Click += OnShowMainWindowFromShell;
            nIcon.ContextMenu.MenuItems[1].Click += OnHideWhenMinimized;
            nIcon.ContextMenu.MenuItems[3].Click += OnExitApplication;
            // Making it visible here puts the tray icon in the notification area as soon as the
            // window is constructed, before it is shown.
            nIcon.Visible = true;
        }

        /// <summary>
        /// Flips the tray item's check mark and copies it into _hideWhenMinimized. If the window is
        /// already minimized when the option is turned on, it leaves the taskbar immediately.
        /// Turning the option off does not restore the taskbar entry; the next BringToFront does.
        /// </summary>
        private void OnHideWhenMinimized(object sender, EventArgs e)
        {
            System.Windows.Forms.MenuItem item =
                nIcon.ContextMenu.MenuItems[1];
            if (item != null)
            {
                item.Checked = !item.Checked;
                _hideWhenMinimized = item.Checked;
                if ((WindowState == WindowState.Minimized) && _hideWhenMinimized)
                {
                    ShowInTaskbar = false;
                }
            }
        }

        /// <summary>
        /// Exit uses the ordinary Close, so exiting from the tray is the same as closing the main
        /// window.
        /// </summary>
        private void OnExitApplication(object sender, EventArgs e)
        {
            Close();
        }

        private void OnShowMainWindowFromShell(object sender, EventArgs e)
        {
            BringToFront();
        }

        /// <summary>
        /// Called by the one-minute activity timer on the UI thread.
        /// </summary>
        private void OnCheckInactivity(object sender, EventArgs e)
        {
            ServiceManager.Instance.IsIdle();
        }
        
        /// <summary>
        /// Bring the window to front
        /// </summary>
        internal void BringToFront()
        {
            // The Window must be in Normal mode to be brought to front
            if (WindowState == WindowState.Minimized)
            {
                WindowState = WindowState.Normal;
            }
            // Toggling Topmost on and off lifts the window above other applications without
            // leaving it pinned on top. Activate gives it focus in between.
            Topmost = true;
            Activate();
            Topmost = false;

            // Undoes the taskbar hiding applied by the hide-when-minimized option.
            ShowInTaskbar = true;
        }

        /// <summary>
        /// Used before showing the window for an accepted call or an opened message. The simulated
        /// mouse move resets idle input, and a screen saver is killed only when one is both enabled
        /// and actually running.
        /// </summary>
        private void WakeupScreenSaver()
        {
            ScreenSaverHelper.SimulateMouseMoveEvent(this);
            if (ScreenSaverHelper.IsScreenSaverActive())
            {
                if (ScreenSaverHelper.IsScreenSaverRunning())
                {
                    ScreenSaverHelper.KillScreenSaver();
                }
            }
        }

        /// <summary>
        /// Timer callback that needs an extra path argument, so it is attached through a lambda.
        /// The timer is stopped first so runs cannot overlap. While Linphone is still running it
        /// restarts and returns, polling once per interval until the service stops.
        /// </summary>
        private void RemoveAccountData(object sender, System.Timers.ElapsedEventArgs e, string privateDataPath)
        {
            factoryCleanupTimer.Stop();
            if (!ServiceManager.Instance.LinphoneService.IsStopped)
            {
                factoryCleanupTimer.Start();
                return;
            }
            factoryCleanupTimer = null;

            // Deletes top-level files, then each subdirectory's files and the subdirectory itself,
            // then the root. Both directory deletes are non-recursive, so a folder nested two
            // levels deep makes the delete throw. The single try means the first failure ends the
            // cleanup, and it is only logged.
            try
            {
                DirectoryInfo appDir = new DirectoryInfo(privateDataPath);
                foreach (FileInfo file in appDir.GetFiles())
                {
                    file.Delete();
                }
                foreach (DirectoryInfo directory in appDir.GetDirectories())
                {
                    foreach (FileInfo file in directory.GetFiles())
                    {
                        file.Delete();
                    }
                    directory.Delete();
                }
                System.IO.Directory.Delete(privateDataPath, false);
            }
            catch (Exception e2)
            {
                LOG.Error("Exception on RemoveAccountData: " + e2.Message);
            }
        }

        /// <summary>
        /// Clears accounts first, then configuration, then the local-account contacts. Clearing
        /// defaultConfigRequest last keeps repeat requests blocked for the whole reset.
        /// </summary>
        private void ResetConfiguration()
        {
            ServiceManager.Instance.AccountService.ClearAccounts();
            ServiceManager.Instance.ConfigurationService.Reset();
            ServiceManager.Instance.ContactService.RemoveContacts(ContactType.LOCAL_ACCOUNT);
            defaultConfigRequest = false;
        }

        #region EventHandlers

        /// <summary>
        /// Only the sender is used. Anything that is not an Account is ignored. The logged-in flag
        /// and the dashboard contact are updated only when the registered account equals
        /// App.DefaultAccount.
        /// </summary>
        private void OnAccountRegistered(object sender, bool registered)
        {
            Account account = sender as Account;
            if (account == null)
            {
                return;
            }
            LOG.Info($"New account registered. Username -{account.RegistrationUser}. Host - {account.DefaultDomain} Port - {account.ProxyPort}");
            if (account.Equals(App.DefaultAccount))
            {
                _mainViewModel.IsAccountLogged = true;
                _mainViewModel.DefaultContactModel.DefaultAccount = account;
            }
        }

        /// <summary>
        /// Does nothing once OnClosing has set App.AllowDestroyWindows, so windows hidden during
        /// teardown do not change the models. For the video window only a hide matters: it turns
        /// IsVideoWindowOn off, and showing it sets nothing. For the MPK window both directions are
        /// copied into IsMPKOn. Other window types are ignored.
        /// </summary>
        private void OnChildVisibilityChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (App.AllowDestroyWindows)
            {
                return;
            }

            var window = sender as ECallWindow;
            if(window == null)return;
            bool propVal = (bool) e.NewValue;
            ECallWindowType winType = window.WindowType;

            switch (winType)
            {
                case ECallWindowType.REMOTE_VIDEO_VIEW:
                {
                    if (propVal == false)
                    {
                        _mainViewModel.CallsModel.IsVideoWindowOn = false;
                    }
                    return;
                }
                case ECallWindowType.MPK_VIEW:
                {
                    _mainViewModel.ServiceNotificationModel.IsMPKOn = propVal;
                    break;
                }
            }
        }

        /// <summary>
        /// Like OnChildVisibilityChanged, it is ignored during shutdown. It forwards the new
        /// visibility of a call-info window to the video window.
        /// </summary>
        private void OnCallInfoVisibilityChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (App.AllowDestroyWindows)
            {
                return;
            }

            if (!(sender is ECallWindow))
                return;

            bool showVideoInfo = (bool)e.NewValue;
            _videoWindow.OnCallInfoVisibilityChanged(showVideoInfo);
        }

        /// <summary>
        /// The key tone always plays locally. The DTMF digit is also sent only when there is a
        /// foreground call. Example: pressing '5' during a call plays and sends '5'; with no call
        /// it only plays.
        /// </summary>
        private void OnCallScreenKeypadClicked(object sender, KeyPadEventArgs e)
        {
            _linphoneService.PlayDtmf((char) e.Key, 250);
            if (_mainViewModel.CallsModel.ForegroundCall != null)
            {
                _linphoneService.SendDtmf(_mainViewModel.CallsModel.ForegroundCall.ActiveCall, (char) e.Key);
            }
        }

        /// <summary>
        /// The dialpad has no call to send to, so it only plays the local tone.
        /// </summary>
        private void OnDialpadKeypadClicked(object sender, KeyPadEventArgs e)
        {
            _linphoneService.PlayDtmf((char)e.Key, 250);
        }

        /// <summary>
        /// A request that arrives while a reset is already in progress is dropped.
        /// </summary>
        internal void OnResetToDefaultConfiguration()
        {
            if(defaultConfigRequest)return;
            defaultConfigRequest = true;
            ResetConfiguration();
        }

        /// <summary>
        /// The base Window_StateChanged runs first. With a foreground call, minimizing switches to
        /// manual sizing and flashes the window if that call is still IncomingReceived. Returning
        /// to Normal restores size-to-content and relayouts. Without a call, only the Normal case
        /// relayouts. Maximized changes nothing in either case.
        /// </summary>
        private void OnStateChanged(object sender, EventArgs e)
        {
            Window_StateChanged(sender, e);
            if ((WindowState == WindowState.Minimized) && _hideWhenMinimized)
            {
                ShowInTaskbar = false;
            }
            if (_mainViewModel.CallsModel.ForegroundCall != null)
            {
                switch (WindowState)
                {
                    case WindowState.Minimized:
                    {
                        SizeToContent = SizeToContent.Manual;
                        if (_mainViewModel.CallsModel.ForegroundCall.ActiveCall != null &&
                                        _mainViewModel.CallsModel.ForegroundCall.ActiveCall.CallState == CallState.IncomingReceived)
                        {
                            _flashWindowHelper.FlashWindow(this);
                        }
                    }
                        break;
                    case WindowState.Normal:
                        SizeToContent = SizeToContent.WidthAndHeight;
                        UpdateLayout();
                        break;
                    case WindowState.Maximized:
                         break;
                }   
            }
            else if(WindowState == WindowState.Normal)
            {
                SizeToContent = SizeToContent.WidthAndHeight;
                UpdateLayout();
            }
            
        }

        /// <summary>
        /// Reads IsMPKOn after the notification panel has toggled it. On each show, the MPK list is
        /// refreshed for the current App.DefaultAccount. Hiding the window raises IsVisibleChanged,
        /// which OnChildVisibilityChanged copies back into IsMPKOn.
        /// </summary>
        private void OnMpkToggled(object sender, EventArgs e)
        {
            if (_mainViewModel.ServiceNotificationModel.IsMPKOn)
            {
                if (_mpkWindow == null)
                {
                    _mpkWindow = new MpkWindow();
                    _mpkWindow.IsVisibleChanged += OnChildVisibilityChanged;
                    _mpkWindow.SetDataContext(_mainViewModel.MpkModel);
                }
                _mainViewModel.MpkModel.UpdateAccountMpks(App.DefaultAccount);
                _mpkWindow.Show();
            }
            else
            {
                _mpkWindow.Hide();
            }
        }

        /// <summary>
        /// Refreshes the dialpad controls when a call view goes away.
        /// </summary>
        private void OnCallViewDestroyed(object sender, EventArgs args)
        {
            ctrlDialpad.RefreshControls();
        }

        /// <summary>
        /// Follows CallsModel's toggle. The window is only shown or hidden, never closed.
        /// </summary>
        private void OnVideoWindowToggled(object sender, bool bShow)
        {
            if (bShow)
            {
                _videoWindow?.Show();
            }
            else
            {
                _videoWindow?.Hide();
            }
        }

        /// <summary>
        /// Shows the call popup, switches to the call page and flashes the taskbar entry. The
        /// popup's accept, decline and timeout handling belong to NotificationManager.
        /// </summary>
        private void OnIncomingCall(object sender, CallViewModel e)
        {

            // Accept passes false to AcceptCall, and the accept-with-video callback is null. The
            // popup times out after 2 minutes.
            _notificationManager.ShowNewCall(e, model =>
            {
                model?.AcceptCall(false);
            }, null, model =>
            {
                model?.DeclineCall();
            }, TimeSpan.FromMinutes(2));
            _mainViewModel.NavigationModel.ActivePage = NavigationType.ActiveCallView;
            _flashWindowHelper?.FlashWindow(this);
        }

        /// <summary>
        /// The popup's first action sends a reply through ChatMessagesModel. The second action
        /// opens the app: it stops flashing, wakes the screen, hides every message popup, raises
        /// the window and starts a chat with the sender when replies are allowed. The popup lasts
        /// 30 seconds.
        /// </summary>
        private void OnNewMessageReceived(object sender, NewMessagePopupEventArgs e)
        {
            _notificationManager.ShowNewMessage(e.ChatMessageModel, model =>
            {
                _mainViewModel.ChatMessagesModel.ReplyMessageAction(model);
            }, model =>
            {
                _flashWindowHelper?.StopFlashing();
                WakeupScreenSaver();
                _notificationManager.HideAllMessageNotifications();
                BringToFront();
                // Comparing with true also covers a null model, which gives null and so skips the
                // chat.
                if (model?.ReplyAllowed == true)
                {
                    _mainViewModel.StartChatRequested(this, new StartChatEventArgs
                    {
                        Receiver =  model.ContactModel.Contact.Username,
                        ContactModel = model.ContactModel
                     });
                }
            }, TimeSpan.FromSeconds(30));
            _flashWindowHelper?.FlashWindow(this);
        }

        /// <summary>
        /// The sender is expected to be the replied message's ChatMessageViewModel. Its popup is
        /// hidden once the reply is sent.
        /// </summary>
        private void OnMessageReplied(object sender, EventArgs e)
        {
            _notificationManager.HideNotification(sender as ChatMessageViewModel);
        }

        private void OnCallTrying(object sender, CallViewModel e)
        {
            _mainViewModel.NavigationModel.ActivePage = NavigationType.ActiveCallView;
            // InvalidateRequerySuggested makes WPF re-evaluate CanExecute on every command, so
            // call buttons enable or disable for the new call state. The other call handlers do
            // the same.
            CommandManager.InvalidateRequerySuggested();
        }

        private void OnCallRinging(object sender, CallViewModel e)
        {
            CommandManager.InvalidateRequerySuggested();
            // Ringback started here is stopped on connect, or on failure or termination of the
            // foreground call.
            ServiceManager.Instance.SoundService.PlayRingBackTone();
        }

        private void OnCallConnected(object sender, CallViewModel e)
        {
            CommandManager.InvalidateRequerySuggested();
            _flashWindowHelper?.StopFlashing();
            ServiceManager.Instance.SoundService.StopRingBackTone();
        }

        private void OnCallStreamsRunning(object sender, CallViewModel e)
        {
            CommandManager.InvalidateRequerySuggested();
        }

        private void OnCallLocalPaused(object sender, CallViewModel e)
        {
            CommandManager.InvalidateRequerySuggested();
        }

        private void OnCallResumed(object sender, CallViewModel e)
        {
            CommandManager.InvalidateRequerySuggested();
        }

        private void OnCallRemoteUpdated(object sender, CallViewModel e)
        {
            CommandManager.InvalidateRequerySuggested();
        }

        private void OnCallTransferred(object sender, CallViewModel e)
        {
        }

        /// <summary>
        /// Clears everything left over from the ringing phase (ring tone, flashing, the call popup)
        /// and then wakes the screen and raises the window so the call is visible.
        /// </summary>
        private void OnCallAccepted(object sender, CallViewModel e)
        {
            CommandManager.InvalidateRequerySuggested();
            ServiceManager.Instance.SoundService.StopRingTone();
            _flashWindowHelper?.StopFlashing();
            _notificationManager.HideNotification(e);
            WakeupScreenSaver();
            BringToFront();
        }

        private void OnCallDeclined(object sender, CallViewModel e)
        {
            CommandManager.InvalidateRequerySuggested();
            _flashWindowHelper?.StopFlashing();
        }

        /// <summary>
        /// Tones stop only when the failed call is the foreground call, so a second call failing in
        /// the background does not silence the current one.
        /// </summary>
        private void OnCallFailed(object sender, CallViewModel e)
        {
            _flashWindowHelper?.StopFlashing();
            if (Equals(_mainViewModel.CallsModel.ForegroundCall, e))
            {
                ServiceManager.Instance.SoundService.StopRingBackTone();
                ServiceManager.Instance.SoundService.StopRingTone();
            }
        }

        /// <summary>
        /// Like OnCallFailed, but it also refreshes commands and removes the call's popup whichever
        /// call ended.
        /// </summary>
        private void OnCallTerminated(object sender, CallViewModel e)
        {
            CommandManager.InvalidateRequerySuggested();
            _flashWindowHelper?.StopFlashing();
            _notificationManager.HideNotification(e);
            if (Equals(_mainViewModel.CallsModel.ForegroundCall, e))
            {
                ServiceManager.Instance.SoundService.StopRingBackTone();
                ServiceManager.Instance.SoundService.StopRingTone();
            }
        }
        #endregion
        
        #region Window Events

        /// <summary>
        /// Refreshes the notifications of the page just opened; Settings is initialized instead.
        /// Leaving the message composer resets the chat, and leaving Settings uninitializes it.
        /// LastPage is updated only after those checks, because they rely on the previous page.
        /// Example: with one call active, opening Contacts sets RenderActiveCallPopup so the call
        /// stays reachable. This method never clears that flag.
        /// </summary>
        private void OnNavigateTo(object sender, EventArgs e)
        {
            Console.WriteLine("On Navigate To "+ _mainViewModel.NavigationModel.ActivePage);
            switch (_mainViewModel.NavigationModel.ActivePage)
            {
                case NavigationType.Recents:
                    _mainViewModel.HistoryModel.ResetLastMissedCallTime();
                    _mainViewModel.HistoryModel.UpdateNotifications();
                    break;
                case NavigationType.Contacts:
                    _mainViewModel.ContactsModel.UpdateNotifications();
                    break;
                case NavigationType.Dialpad:
                    _mainViewModel.DialpadModel.UpdateNotifications();
                    ctrlDialpad.InvalidateVisual();
                    break;
                case NavigationType.Chat:
                    _mainViewModel.ConversationsModel.UpdateNotifications();
                    break;
                case NavigationType.Settings:
                    ctrlSettings.Initialize();
                    break;
                case NavigationType.ActiveCallView:
                    _mainViewModel.CallsModel.UpdateNotifications();
                    break;
            }

            if (_mainViewModel.NavigationModel.ActivePage != NavigationType.MessageComposing)
            {
                _mainViewModel.ChatMessagesModel.ResetChat();
            }

            if (_mainViewModel.NavigationModel.LastPage == NavigationType.Settings)
            {
                ctrlSettings.Uninitialize();
            }
            _mainViewModel.NavigationModel.LastPage = _mainViewModel.NavigationModel.ActivePage;

            if (_mainViewModel.NavigationModel.ActivePage != NavigationType.ActiveCallView 
                && _mainViewModel.CallsModel.CallsCount > 0 )
            {
                _mainViewModel.CallsModel.RenderActiveCallPopup = true; 
            }
        }

        /// <summary>
        /// The argument is not read. Height is fixed at 605, and a NaN width lets the grid size to
        /// its content.
        /// </summary>
        private void UpdateLayoutGridHeight(bool openingForMoreMenu)
        {
            LayoutGrid.Height = 605;
            LayoutGrid.Width = double.NaN;
        }

        /// <summary>
        /// AllowDestroyWindows is set before anything else so that child windows hidden or closed
        /// during teardown are ignored by the visibility handlers. The base closing logic runs
        /// next, then the Linphone handlers are removed and the services are stopped.
        /// </summary>
        private void OnClosing(object sender, CancelEventArgs e)
        {
            LOG.Debug("OnMain Window Closing");
            App.AllowDestroyWindows = true;
            Window_Closing(sender, e);
            UninitializeMainWindow();

            ServiceManager.Instance.Stop();
        }

        /// <summary>
        /// Disposing the tray icon removes it from the notification area. The event removals below
        /// mirror OnLoaded. WaitForServiceCompletion(5) gives the services a bounded wait before
        /// Shutdown. An exception from Shutdown is only written to the console.
        /// </summary>
        private void OnClosed(object sender, EventArgs e)
        {
            LOG.Debug("OnMain Window OnClosed");
            nIcon.Dispose();
            _mainViewModel.CallsModel.OnCallAccepted -= OnCallAccepted;
            _mainViewModel.CallsModel.OnIncomingCall -= OnIncomingCall;
            _mainViewModel.CallsModel.OnCallTrying -= OnCallTrying;
            _mainViewModel.CallsModel.OnCallRinging -= OnCallRinging;
            _mainViewModel.CallsModel.OnCallConnected -= OnCallConnected;
            _mainViewModel.CallsModel.OnCallStreamsRunning -= OnCallStreamsRunning;
            _mainViewModel.CallsModel.OnCallLocalPaused -= OnCallLocalPaused;
            _mainViewModel.CallsModel.OnCallResumed -= OnCallResumed;
            _mainViewModel.CallsModel.OnCallTransferred -= OnCallTransferred;
            _mainViewModel.CallsModel.OnCallDeclined -= OnCallDeclined;
            _mainViewModel.CallsModel.OnCallFailed -= OnCallFailed;
            _mainViewModel.CallsModel.OnCallTerminated -= OnCallTerminated;
            _mainViewModel.CallsModel.VideoWindowToggled -= OnVideoWindowToggled;
            _mainViewModel.CallsModel.CallViewDestroyed -= OnCallViewDestroyed;
            _mainViewModel.ConversationsModel.NewMessageReceived -= OnNewMessageReceived;
            _mainViewModel.ChatMessagesModel.MessageReplied -= OnMessageReplied;

            ctrlIncomingScreen.UnsubscribeFromCallsEvents(_mainViewModel.CallsModel);
            _videoWindow?.UnsubscribeFromCallsEvents(_mainViewModel.CallsModel);
            _mainViewModel.UnsubscribeEvents();
            ServiceManager.Instance.WaitForServiceCompletion(5);
            try
            {
                Application.Current.Shutdown();
            }
            catch (Exception shutDown)
            {
                Console.WriteLine("Exception on shutdown: " + shutDown);
            }
        }

        /// <summary>
        /// SourceInitialized is the first point at which the window has an HWND, so the message
        /// hook for power events is installed here.
        /// </summary>
        private void OnSourceInitialized(object sender, EventArgs e)
        {
            Window_Initialized(sender, e);
            HwndSource source = HwndSource.FromVisual(this) as HwndSource;
            if (source != null)
            {
                source.AddHook(WndProc);
            }
        }

        #endregion
        
        /// <summary>
        /// Subscribes to Linphone errors, account registration and default-account changes. It then
        /// calls OnDefaultAccountChanged once with the current App.DefaultAccount and a null
        /// previous account, so the UI matches the account state that existed before the
        /// subscription.
        /// </summary>
        public void InitializeMainWindow()
        {
            _linphoneService.ErrorEvent += OnCallErrorEventRaised;
            ServiceManager.Instance.AccountRegistered += OnAccountRegistered;
            ServiceManager.Instance.DefaultAccountChanged += OnDefaultAccountChanged;
            OnDefaultAccountChanged(this, new DefaultAccountChangedEventArgs(App.DefaultAccount, null));
        }

        /// <summary>
        /// Static because it uses only the logger and ServiceManager. Suspend and both resume kinds
        /// are forwarded to the services. handled is never set and zero is returned, so the message
        /// still goes on to normal processing.
        /// </summary>
        private static IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == (int)WindowsMessageNumber.WM_POWERBROADCAST)
            {
                switch ((WindowMessageParameter)wParam.ToInt32())
                {
                    case WindowMessageParameter.PBT_APMSUSPEND:
                        LOG.Info("System suspended");
                        ServiceManager.Instance.OnSystemSuspended();
                        break;
                    case WindowMessageParameter.PBT_APMRESUMEAUTOMATIC:
                        LOG.Info("System resumed");
                        ServiceManager.Instance.OnSystemResumed();
                        break;
                    case WindowMessageParameter.PBT_APMRESUMECRITICAL:
                        LOG.Info("System critical resumed");
                        ServiceManager.Instance.OnSystemResumed();
                        break;
                }

            }

            return IntPtr.Zero;
        }

        private void OnCallErrorEventRaised(object sender, string message, LinphoneErrorCode errorCode)
        {
            // Linphone may raise errors off the UI thread. The handler re-queues itself on the
            // ServiceManager dispatcher and returns, so the rest of the body always runs on that
            // thread.
            if (ServiceManager.Instance.Dispatcher.Thread != Thread.CurrentThread)
            {
                ServiceManager.Instance.Dispatcher.BeginInvoke(new Action(() => {
                        this.OnCallErrorEventRaised(sender, message, errorCode);
                    }));
                return;
            }

            // Only CALL_ERROR_CALL_IN_PROGRESS produces a dialog. Every listed code, and any
            // unlisted one, ends with the message logged as a warning.
            switch (errorCode)
            {
                case LinphoneErrorCode.CALL_ERROR_CALL_IN_PROGRESS:
                    ShowDialogBox("Make Call", message, MessageBoxImage.Error);
                    break;
                case LinphoneErrorCode.CALL_ERROR_UPP_ENABLED:
                    break;
                case LinphoneErrorCode.CALL_ERROR_INVALID_NUMBER:
                    break;
                case LinphoneErrorCode.CONFIGURATION_ERROR_MISSING_FIELD:
                    break;
                case LinphoneErrorCode.CONFIGURATION_ERROR_NAME:
                    break;
                case LinphoneErrorCode.CONFIGURATION_ERROR_USERNAME:
                    break;
                case LinphoneErrorCode.CONFIGURATION_ERROR_DOMAIN:
                    break;
                case LinphoneErrorCode.CONFIGURATION_ERROR_HOST:
                    break;
                case LinphoneErrorCode.CONFIGURATION_ERROR_PORT:
                    break;
                case LinphoneErrorCode.CONFIGURATION_ERROR_TRANSPORT:
                    break;
                case LinphoneErrorCode.CONFIGURATION_ERROR_EXPIRES:
                    break;
                case LinphoneErrorCode.CAPTURE_ERROR_OPEN_DEVICE:
                    break;
                case LinphoneErrorCode.CAPTURE_ERROR_NO_DATA:
                    break;
                case LinphoneErrorCode.CAPTURE_ERROR_UNSUPPORTED_VIDEO_SIZE:
                    break;
                case LinphoneErrorCode.RENDERING_ERROR_CREATE_CONTAINER:
                    break;
                case LinphoneErrorCode.RENDERING_ERROR_CREATE_RENDERER:
                    break;
                case LinphoneErrorCode.RENDERING_ERROR_NO_DATA:
                    break;
                case LinphoneErrorCode.CODEC_ERROR_NO_DATA:
                    break;
                case LinphoneErrorCode.CODEC_ERROR_NO_FORMAT:
                    break;
                case LinphoneErrorCode.SIP_CODEC_NOT_SUPPORTED:
                    break;
                case LinphoneErrorCode.SIP_CALL_ON_HOLD:
                    break;
                case LinphoneErrorCode.SIP_CALL_UNEXPECTED_CLOSED:
                    break;
            }
            LOG.Warn(message);
        }

        private void OnDefaultAccountChanged(object sender, DefaultAccountChangedEventArgs e)
        {
            // Same self-marshalling as OnCallErrorEventRaised: off-thread calls are re-queued on
            // the dispatcher and the method returns.
            if (ServiceManager.Instance.Dispatcher.Thread != Thread.CurrentThread)
            {
                ServiceManager.Instance.Dispatcher.BeginInvoke(new Action(() => {
                    this.OnDefaultAccountChanged(sender, e);
                }));
                return;
            }

            // With no account before or after, the user is sent to Settings, but only when no
            // registrators exist at all. Re-announcing the same account also changes nothing.
            // Example: old null and new null with an empty registrator list opens Settings; with
            // one registrator it just returns.
            if (_mainViewModel.DefaultContactModel.DefaultAccount == null &&
                e.NewDefaultAccount == null)
            {
                if (ServiceManager.Instance.AccountRegistratorList.Count == 0)
                {
                    _mainViewModel.NavigationModel.ActivePage = NavigationType.Settings;
                    ctrlSettings.Initialize();
                }
                return;
            }
            else if (_mainViewModel.DefaultContactModel.DefaultAccount != null &&
                        _mainViewModel.DefaultContactModel.DefaultAccount.Equals(e.NewDefaultAccount))
            {
                return;
            }

            // Hiding clears IsMPKOn through OnChildVisibilityChanged, so a previous account's MPKs
            // are not left on screen for the new one.
            if (_mpkWindow != null && _mpkWindow.IsVisible)
            {
                _mpkWindow.Hide();
            }

            // A new account becomes App.DefaultAccount and is pushed into the dashboard and
            // notification models, which docks the dashboard. A null account clears both models
            // and the logged-in flag, but App.DefaultAccount keeps its old value.
            if (e.NewDefaultAccount != null)
            {
                App.DefaultAccount = e.NewDefaultAccount;
                _mainViewModel.IsAccountLogged = true;
                _mainViewModel.DefaultContactModel.DefaultAccount = App.DefaultAccount;
                _mainViewModel.ServiceNotificationModel.Account = App.DefaultAccount;
                _mainViewModel.IsDashboardDocked = true;
            }
            else
            {
                _mainViewModel.DefaultContactModel.DefaultAccount = null;
                _mainViewModel.ServiceNotificationModel.Account = null;
                _mainViewModel.IsAccountLogged = false;
            }
        }

        /// <summary>
        /// Called from OnClosing, before the services are stopped. It removes this window's error
        /// handler and the video window's call-state handler from Linphone.
        /// </summary>
        public void UninitializeMainWindow()
        {
            _linphoneService.ErrorEvent -= OnCallErrorEventRaised;
            if (_videoWindow != null)
            {
                _linphoneService.CallStateChangedEvent -= _videoWindow.OnCallStateChanged;
            }
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Class handlers apply to every Window in the process and cannot be removed. Passing
            // true also delivers key-ups that were already marked handled, which is why OnAppKeyUp
            // checks IsActive itself.
            EventManager.RegisterClassHandler(typeof(Window), System.Windows.Input.Keyboard.KeyUpEvent, new KeyEventHandler(OnAppKeyUp), true);
            
            // The calls and chat model handlers subscribed here are removed in OnClosed.
            ctrlCallScreen.KeypadClicked += OnCallScreenKeypadClicked;

            ctrlDialpad.KeypadClicked += OnDialpadKeypadClicked;
            
            ctrlNavigation.ActivePageChanged += OnNavigateTo;
            ctrlNotificationPanel.MpkToggled += OnMpkToggled;

            _mainViewModel.CallsModel.OnIncomingCall += OnIncomingCall;
            _mainViewModel.CallsModel.OnCallTrying += OnCallTrying;
            _mainViewModel.CallsModel.OnCallRinging += OnCallRinging;
            _mainViewModel.CallsModel.OnCallConnected += OnCallConnected;
            _mainViewModel.CallsModel.OnCallStreamsRunning += OnCallStreamsRunning;
            _mainViewModel.CallsModel.OnCallLocalPaused += OnCallLocalPaused;
            _mainViewModel.CallsModel.OnCallResumed += OnCallResumed;
            _mainViewModel.CallsModel.OnCallTransferred += OnCallTransferred;
            _mainViewModel.CallsModel.OnCallAccepted += OnCallAccepted;
            _mainViewModel.CallsModel.OnCallDeclined += OnCallDeclined;
            _mainViewModel.CallsModel.OnCallFailed += OnCallFailed;
            _mainViewModel.CallsModel.OnCallTerminated += OnCallTerminated;
            _mainViewModel.CallsModel.VideoWindowToggled += OnVideoWindowToggled;
            _mainViewModel.CallsModel.CallViewDestroyed += OnCallViewDestroyed;
            _mainViewModel.ConversationsModel.NewMessageReceived += OnNewMessageReceived;
            _mainViewModel.ChatMessagesModel.MessageReplied += OnMessageReplied;
        }

        private void OnShowSelfView(object sender, RoutedEventArgs e)
        {

        }

        private void ShowSelfView(bool enabled)
        {
        }

        private void OnAudioMenuItemOpened(object sender, RoutedEventArgs e)
        {
        }

        private void OnMuteMicrophone(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Runs for key-ups in any window but acts only while the main window is active. The video
        /// window sees every key first. Only the Dialpad and ActiveCallView pages then receive it.
        /// </summary>
        private void OnAppKeyUp(object sender, KeyEventArgs e)
        {
            if (_mainViewModel == null) return;
            if (!this.IsActive) return;
            _videoWindow?.OnAppKeyUp(sender, e);

            switch(_mainViewModel.NavigationModel.ActivePage)
            {
                case NavigationType.Dialpad:
                    ctrlDialpad.ReceiveKeyboardEvent(sender, e);
                    break;
                case NavigationType.ActiveCallView:
                    ctrlCallScreen.ReceiveKeyboardEvent(sender, e);
                    break;
            }
        }

        /// <summary>
        /// Completion handlers for the dialpad slide animations. They keep IsDialpadOpened in step
        /// with where the animation ended.
        /// </summary>
        private void SlideDownCompleted(object sender, EventArgs e)
        {
            _mainViewModel.IsDialpadOpened = false;
        }

        private void SlideUpCompleted(object sender, EventArgs e)
        {
            _mainViewModel.IsDialpadOpened = true;
        }

        public void CloseMenuAnimated()
        {
        }

        private void SlideMenuUpCompleted(object sender, EventArgs e)
        {
        }

        private void SlideMenuDownCompleted(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Question shows Yes/No buttons, and any other image type shows a single OK button. The
        /// method is async void, so callers do not wait for the dialog and cannot see which button
        /// was pressed.
        /// </summary>
        public async void ShowDialogBox(string title, string message, MessageBoxImage msgType = MessageBoxImage.Asterisk)
        {
            var settings = new MetroDialogSettings()
            {
                ColorScheme = MetroDialogColorScheme.Accented,
                DialogTitleFontSize = 18,
                DialogMessageFontSize = 13,
                 
       };
            MessageDialogStyle settingStyle = MessageDialogStyle.Affirmative;

            if (msgType == MessageBoxImage.Question)
            {
                settingStyle = MessageDialogStyle.AffirmativeAndNegative;
                settings.AffirmativeButtonText = "Yes";
                settings.NegativeButtonText = "No";
            }
            else
            {
                settings.AffirmativeButtonText = "OK";
            }
            await this.ShowMessageAsync(title, message, settingStyle, settings);
        }

        /// <summary>
        /// Only forwards to the base Window_Unloaded.
        /// </summary>
        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            Window_Unloaded(sender, e);
        }

        private void OnPreviewMouseMove(object sender, MouseEventArgs e)
        {

        }

    }
}
