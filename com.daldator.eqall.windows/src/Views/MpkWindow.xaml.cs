/*
 * A window of type MPK_VIEW that displays an MPKViewModel. Closing it only hides it unless
 * App.AllowDestroyWindows is set.
 */
using System.ComponentModel;

using com.daldator.eqall.windows.Model;
using com.daldator.eqall.windows.ViewModel;

namespace com.daldator.eqall.windows.Views
{
    public partial class MpkWindow : ECallWindow
    {
        private MPKViewModel _viewModel;

        public MpkWindow() : base(ECallWindowType.MPK_VIEW)
        {
            InitializeComponent();
        }

        public void SetDataContext(MPKViewModel model)
        {
            this._viewModel = model;
            this.DataContext = model;
        }


        /// <summary>
        /// Cancelling the close and hiding the window keeps it, and its data context, available to
        /// be shown again.
        /// </summary>
        void OnClosing(object sender, CancelEventArgs e)
        {
            if (App.AllowDestroyWindows)
                return;

            e.Cancel = true;
            this.Hide();
        }
    }
}
