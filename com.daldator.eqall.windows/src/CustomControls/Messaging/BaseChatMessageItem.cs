/*
 * Base class for chat message rows. It holds the ChatMessageViewModel, copies its MessageText to
 * the clipboard when asked, and does nothing when no model is attached.
 */
using com.daldator.eqall.windows.ViewModel;
using System.Windows.Controls;
using System.Windows;

namespace com.daldator.eqall.windows.CustomControls.Messaging
{
    public class BaseChatMessageItem : UserControl
    {
        public ChatMessageViewModel Model { get; set; }

        protected void OnCopyMessage(object sender, RoutedEventArgs e)
        {
            if (Model != null)
            {
                Clipboard.SetText(Model.MessageText);
            }
        }

        public virtual bool IsSeparator { get { return false; } }
    }
}
