/*
 * Hosts the recent-calls list and passes user actions to a CallHistoryViewModel: the search text,
 * the all/missed toggle and the clear buttons each write to or call into that view model. On
 * Loaded it subscribes to the service manager's default-account change and starts a one-shot 500
 * ms timer that loads call events for the current default account. Unloaded removes the
 * subscription. Both clear actions ask for confirmation in a MahApps dialog first. The view model
 * must be set, through the constructor or SetDataContext, before any handler runs, because the
 * handlers use the field without a null check.
 */
using com.daldator.eqall.windows.Args;
using com.daldator.eqall.windows.Enums;
using com.daldator.eqall.windows.Services;
using com.daldator.eqall.windows.ViewModel;
using MahApps.Metro.Controls;
using MahApps.Metro.Controls.Dialogs;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace com.daldator.eqall.windows.CustomControls.Recents
{
    /// <summary>
    /// Interaction logic for CallHistoryCtrl.xaml
    /// </summary>
    public partial class CallHistoryCtrl : UserControl
    {

        #region Public / Internal

        /// <summary>
        /// Subscribers receive the address to call as a string.
        /// </summary>
        public delegate void MakeCallRequestedDelegate( string called_address );
        public event MakeCallRequestedDelegate MakeCallRequested;

        #endregion

        #region Lifetime

        public CallHistoryCtrl( )
        {
            InitializeComponent( );
        }

        /// <summary>
        /// Chains to the parameterless constructor so the XAML elements exist before the data
        /// context is assigned.
        /// </summary>
        public CallHistoryCtrl( CallHistoryViewModel viewModel ) : this( )
        {
            SetDataContext( viewModel );
        }
        #endregion

        #region Event Handlers

        /// <summary>
        /// Sets both the field the handlers use and the binding source, so the two stay the same
        /// object; calling it again replaces both.
        /// </summary>
        public void SetDataContext( CallHistoryViewModel viewModel )
        {
            _callsViewModel = viewModel;
            this.DataContext = viewModel;
        }

        private void OnLoaded( object sender, RoutedEventArgs e )
        {
            // Paired with the removal in OnUnloaded; each Loaded adds a subscription and each
            // Unloaded removes one.
            ServiceManager.Instance.DefaultAccountChanged += OnDefaultAccountChanged;
            // Delays the first load by 500 ms after Loaded instead of loading at once.
            DispatcherTimer timer = new DispatcherTimer( DispatcherPriority.Normal )
            {
                Interval = TimeSpan.FromMilliseconds( 500 )
            };
            timer.Tick += ( o, args ) =>
            {
                DispatcherTimer t = o as DispatcherTimer;
                if ( t != null )
                {
                    // Stopping on the first tick makes the timer fire only once per Loaded.
                    t.Stop( );
                }
                // Reuses the change handler with App.DefaultAccount as the new account and null as
                // the previous one, so the initial load and later changes follow one path.
                OnDefaultAccountChanged( this, new DefaultAccountChangedEventArgs( App.DefaultAccount, null ) );
            };
            timer.Start( );
        }

        private void OnDefaultAccountChanged( object sender, DefaultAccountChangedEventArgs e )
        {
            _callsViewModel.LoadCallEvents( e.NewDefaultAccount );
        }

        private void OnUnloaded( object sender, RoutedEventArgs e )
        {
            ServiceManager.Instance.DefaultAccountChanged -= OnDefaultAccountChanged;
        }

        private void FilterRecents( object sender, TextChangedEventArgs e )
        {
            // Runs on every text change and pushes the whole current text, not just the change, as
            // the search criteria.
            _callsViewModel.EventSearchCriteria = SearchTextBox.Text;
        }

        private void ShowAllCalls( object sender, RoutedEventArgs e )
        {
            _callsViewModel.CallsListType = HistoryType.All;
        }

        private void ShowMissedCalls( object sender, RoutedEventArgs e )
        {
            _callsViewModel.CallsListType = HistoryType.Missed;
        }

        private async void ClearSearchRecents( object sender, RoutedEventArgs e )
        {
            // No dialog appears unless a search selects records and an account is set.
            if ( _callsViewModel.AllowClearSelectedRecents && App.DefaultAccount != null )
            {
                // The dialog is shown on the application's main window, which must be a
                // MetroWindow for ShowMessageAsync to be reached.
                MetroWindow window = System.Windows.Application.Current.MainWindow as MetroWindow;
                var settings = new MetroDialogSettings
                {
                    AffirmativeButtonText = "Yes",
                    NegativeButtonText = "No",
                    ColorScheme = ( MetroDialogColorScheme )3,
                    DialogTitleFontSize = 18.0,
                    DialogMessageFontSize = 13.0
                };
                MessageDialogResult result =
                    await window.ShowMessageAsync(
                        "Clear Recents",
                        "Do you want to delete selected call records?",
                        MessageDialogStyle.AffirmativeAndNegative,
                        settings
                    );
                // Only an explicit Yes clears; No leaves the records unchanged.
                if ( result == MessageDialogResult.Affirmative )
                {
                    _callsViewModel.ExecuteClearFilteredAction( );
                }
            }
        }

        private async void ClearRecents( object sender, RoutedEventArgs e )
        {
            if ( _callsViewModel.AllowClearRecents && App.DefaultAccount != null )
            {
                MetroWindow window = System.Windows.Application.Current.MainWindow as MetroWindow;
                var settings = new MetroDialogSettings
                {
                    AffirmativeButtonText = "Yes",
                    NegativeButtonText = "No",
                    ColorScheme = ( MetroDialogColorScheme )3,
                    DialogTitleFontSize = 18.0,
                    DialogMessageFontSize = 13.0
                };
                // The wording follows the current filter: with Missed selected the message reads
                // "delete all missed call records?", otherwise "delete all call records?".
                MessageDialogResult result =
                    await window.ShowMessageAsync(
                        "Clear Recents",
                        "Do you want to delete all " + ( _callsViewModel.CallsListType == HistoryType.Missed ? "missed " : "" ) + "call records?",
                        MessageDialogStyle.AffirmativeAndNegative,
                        settings
                    );
                if ( result == MessageDialogResult.Affirmative )
                {
                    _callsViewModel.ExecuteClearAllAction( );
                }
            }
        }
        #endregion

        #region Members

        /// <summary>
        /// Set by SetDataContext; every handler above reads it.
        /// </summary>
        CallHistoryViewModel _callsViewModel;

        bool bEditRequest;
        bool bDeleteRequest;
        bool bFavoriteRequest;

        #endregion
    }
}
