/*
 * Code-behind for a conversation list control that holds a ConversationListViewModel as its
 * binding source and keeps a handler on the chat service's ConversationClosed event. The
 * constructor subscribes the handler, Loaded removes and re-adds it, and Unloaded removes it.
 * Other handlers react to list selection and to the delete action, which shows a Yes/No message
 * box.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;

namespace com.daldator.eqall.windows.CustomControls
{
    /// <summary>
    /// Interaction logic for ChatListCtrl.xaml
    /// </summary>
    public partial class ChatListCtrl : UserControl
    {
        #region Constructor

        public ChatListCtrl()
        {
            InitializeComponent();
            // The handler is attached to a service-wide event while the control is loaded.
            Services.ServiceManager.Instance.ChatService.ConversationClosed += ChatManagerOnConversationClosed;
        }

        private void ChatManagerOnConversationClosed(object sender, core.Events.ConversationEventArgs e)
        {
            if (Services.ServiceManager.Instance.Dispatcher.Thread != Thread.CurrentThread)
            {
                // When the event is raised off the UI thread, the handler posts itself to the
                // service dispatcher with the same sender and arguments and returns, so its body
                // runs only on the dispatcher thread.
                Services.ServiceManager.Instance.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new EventHandler<core.Events.ConversationEventArgs>(ChatManagerOnConversationClosed), sender, new object[] { e });
                return;
            }
        }


        #endregion

        #region Methods
        /// <summary>
        /// Stores the view model and makes it the binding source for the XAML.
        /// </summary>
        public void SetDataContext(ViewModel.ConversationListViewModel viewModel)
        {
            _viewModel = viewModel;
            DataContext = _viewModel;
        }
        #endregion

        #region Event Handlers
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Removing before adding leaves exactly one subscription even though the constructor
            // already subscribed. Without the removal, each reload would add another copy and the
            // handler would run once more per event.
            Services.ServiceManager.Instance.ChatService.ConversationClosed -= ChatManagerOnConversationClosed;
            Services.ServiceManager.Instance.ChatService.ConversationClosed += ChatManagerOnConversationClosed;
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            Services.ServiceManager.Instance.ChatService.ConversationClosed -= ChatManagerOnConversationClosed;
        }

        private void OnChatSelected(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (ContactsList.SelectedItem is ViewModel.ContactViewModel contact)
            {
                if (contact.IsSelected)
                {
                }
            }
        }

        private void OnDeleteChat(object sender, RoutedEventArgs e)
        {
            MessageBox.Show("Are you sure you want to delete this conversation?","ECC", MessageBoxButton.YesNo,MessageBoxImage.Exclamation);
        }

        /// <summary>
        /// Set only through SetDataContext; null until then.
        /// </summary>
        private ViewModel.ConversationListViewModel _viewModel = null;

        #endregion
    }
}
