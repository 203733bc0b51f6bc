/*
 * A separator entry among chat message items: IsSeparator always returns true, and the view-model
 * constructor sets the base Model and makes it the binding context for the XAML.
 */
using System.Windows;
using System.Windows.Controls;
using com.daldator.eqall.windows.ViewModel;

namespace com.daldator.eqall.windows.CustomControls.Messaging
{
    /// <summary>
    /// Interaction logic for DateSeparatorCtrl.xaml
    /// </summary>
    public partial class DateSeparatorCtrl : BaseChatMessageItem
    {
        public override bool IsSeparator
        {
            get
            {
                return true;
            }
        }

        public DateSeparatorCtrl()
        {
            InitializeComponent();
        }

        public DateSeparatorCtrl(ChatMessageViewModel vm) : this()
        {
            this.Model = vm;
            this.DataContext = this.Model;
        }
    }
}
