/*
 * Code-behind for a contact panel whose view model is built elsewhere and handed in through
 * SetDataContext, which keeps it as the XAML binding source.
 */
using com.daldator.eqall.windows.ViewModel;
using System.Windows;
using System.Windows.Controls;

namespace com.daldator.eqall.windows.CustomControls
{
    /// <summary>
    /// Interaction logic for LocalContactPanel.xaml
    /// </summary>
    public partial class LocalContactPanel : UserControl
    {
        LocalContactViewModel _viewModel;
        public LocalContactPanel()
        {
            InitializeComponent();
        }
        public void SetDataContext(LocalContactViewModel viewModel)
        {
            _viewModel = viewModel;
            // Bindings in the XAML resolve against this object from here on.
            this.DataContext = _viewModel;
        }
    }
}
