/*
 * Code-behind for a notification panel: the caller supplies the view model through SetDataContext,
 * and a click handler flips its IsMPKOn flag, then raises MpkToggled so the owner can react.
 */
using com.daldator.eqall.windows.ViewModel;
using System;
using System.Windows;
using System.Windows.Controls;

namespace com.daldator.eqall.windows.CustomControls
{
    /// <summary>
    /// Interaction logic for ServiceNotificationPanel.xaml
    /// </summary>
    public partial class ServiceNotificationPanel : UserControl
    {
        private ServiceNotificationViewModel _viewModel;

        public event EventHandler MpkToggled;

        public ServiceNotificationPanel()
        {
            InitializeComponent();
        }

        public void SetDataContext(ServiceNotificationViewModel viewModel)
        {
            _viewModel = viewModel;
            DataContext = _viewModel;
        }

        private void ToggleMPK(object sender, RoutedEventArgs e)
        {
            // SetDataContext must have run before this handler fires, because _viewModel is used
            // without a null check.
            _viewModel.IsMPKOn = !_viewModel.IsMPKOn;
            // Raised after the flip, so listeners see the new IsMPKOn value.
            MpkToggled?.Invoke(this, EventArgs.Empty);
        }
    }
}
