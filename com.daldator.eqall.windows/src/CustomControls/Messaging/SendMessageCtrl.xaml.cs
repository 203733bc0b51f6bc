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
    /// Interaction logic for SendMessageCtrl.xaml
    /// </summary>
    public partial class SendMessageCtrl : BaseChatMessageItem
    {
        public override bool IsSeparator
        {
            get
            {
                return false;
            }
        }
        public SendMessageCtrl()
        {
            InitializeComponent();
        }

        public SendMessageCtrl(ChatMessageViewModel vm) : this()
        {
            this.Model = vm;
            this.DataContext = this.Model;
        }
    }
}
