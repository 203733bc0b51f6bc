/*
 * Code-behind for the navigation panel. Each button handler sets the NavigationViewModel's
 * ActivePage to its page and then raises ActivePageChanged with the button's sender and routed
 * arguments. SetDataContext must run before any click, because the handlers use the stored view
 * model. It also resets both the active page and the last page to Dialpad.
 */
using com.daldator.eqall.windows.Enums;
using com.daldator.eqall.windows.ViewModel;
using System;
using System.Windows;
using System.Windows.Controls;

namespace com.daldator.eqall.windows.CustomControls
{
    /// <summary>
    /// Interaction logic for NavigationPanelCtrl.xaml
    /// </summary>
    public partial class NavigationPanelCtrl : UserControl
    {
        #region Data Declarations
        private NavigationViewModel _viewModel;
        #endregion

        #region Events Declarations
        /// <summary>
        /// Raised after ActivePage has been updated, so listeners can read the new page from the
        /// view model.
        /// </summary>
        public event EventHandler ActivePageChanged;
        #endregion

        #region Constructor
        public NavigationPanelCtrl()
        {
            InitializeComponent();
        }

        public void SetDataContext(NavigationViewModel viewModel)
        {
            _viewModel = viewModel;
            DataContext = _viewModel;

            _viewModel.ActivePage = NavigationType.Dialpad;
            _viewModel.LastPage = NavigationType.Dialpad;
        }

        #endregion

        #region Event Handlers
        private void OnChatClicked(object sender, RoutedEventArgs e)
        {
            _viewModel.ActivePage = NavigationType.Chat;
            ActivePageChanged?.Invoke(sender, e);
        }

        private void OnContactsClicked(object sender, RoutedEventArgs e)
        {
            _viewModel.ActivePage = NavigationType.Contacts;
            ActivePageChanged?.Invoke(sender, e);
        }


        private void OnRecentsClicked(object sender, RoutedEventArgs e)
        {
            _viewModel.ActivePage = NavigationType.Recents;
            // Opening recents clears the missed-call counter shown in the UI before listeners are
            // notified.
            _viewModel.UIMissedCallsCount = 0;
            ActivePageChanged?.Invoke(sender, e);
        }
 
        private void OnDialpadClicked(object sender, RoutedEventArgs e)
        {
            _viewModel.ActivePage = NavigationType.Dialpad;
            ActivePageChanged?.Invoke(sender, e);
        }

        private void OnSettingsClicked(object sender, RoutedEventArgs e)
        {
            _viewModel.ActivePage = NavigationType.Settings;
            ActivePageChanged?.Invoke(sender, e);
        }
        #endregion

    }
}
