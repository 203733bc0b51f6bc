/*
 * A chat message item that is not a separator: IsSeparator returns false, and the view-model
 * constructor stores the ChatMessageViewModel as the base Model and binds the XAML to it.
 */
using System.Windows;
using System.Windows.Controls;
using com.daldator.eqall.windows.ViewModel;

namespace com.daldator.eqall.windows.CustomControls.Messaging
{
    /// <summary>
    /// Interaction logic for RcvMessageCtrl.xaml
    /// </summary>
    public partial class RcvMessageCtrl : BaseChatMessageItem
    {
        public override bool IsSeparator
        {
            get
            {
                return false;
            }
        }
        public RcvMessageCtrl()
        {
            InitializeComponent();
        }

        public RcvMessageCtrl(ChatMessageViewModel vm) : this()
        {
            this.Model = vm;
            this.DataContext = this.Model;
        }
    }
}
