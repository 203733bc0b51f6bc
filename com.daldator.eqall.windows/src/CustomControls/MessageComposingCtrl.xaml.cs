/*
 * Code-behind for the message view of one chat. It binds a ChatMessagesListViewModel, keeps the
 * list at the latest message or at the chat's saved scroll position, and asks the view model for
 * older messages when the user scrolls to the top. SetDataContext wires the view model's
 * ConversationUpdated and ConversationReset events and the chat service's ConversationUpdated
 * event. On Loaded the control finds the ScrollViewer inside the list's template and hooks its
 * vertical scroll bar. Every scroll change is written back to the view model, and the
 * _loadMoreMessages flag is cleared around programmatic scrolls so they do not load history.
 */
using com.daldator.eqall.core.Model;
using com.daldator.eqall.windows.CustomControls.Messaging;
using com.daldator.eqall.windows.ViewModel;
using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;

namespace com.daldator.eqall.windows.CustomControls
{
    /// <summary>
    /// Interaction logic for MessageComposingCtrl.xaml
    /// </summary>
    public partial class MessageComposingCtrl : UserControl
    {
        #region Data Declarations
        private ChatMessagesListViewModel _viewModel;
        /// <summary>
        /// Whether reaching the top may load older messages. It is false during a thumb drag and
        /// while ScrollToEnd moves the view.
        /// </summary>
        private bool _loadMoreMessages;
        private ScrollBar verticalScrollBar;
        private ScrollViewer _messageScrollView;
        /// <summary>
        /// True until OnScrollChanged first sees offset 0. That first zero is treated as the
        /// initial layout and answered with ScrollToEnd instead of a history load.
        /// </summary>
        private bool _initialScroll = true;
        /// <summary>
        /// Last integer vertical offset recorded by OnScrollChanged, or -1 before any. While it is
        /// 0, staying at the top does not load again.
        /// </summary>
        private int _lastOffset = -1;
        #endregion

        #region Properties
        public ChatMessagesListViewModel ComposingModel
        {
            get { return _viewModel; }
            set { _viewModel = value; }
        }
        #endregion

        #region Constructor
        public MessageComposingCtrl()
        {
            InitializeComponent();
        }
        #endregion

        #region Methods
        /// <summary>
        /// The view model must not be null, because its events are subscribed right after it is
        /// stored. A view model set before is let go.
        /// </summary>
        public void SetDataContext(ChatMessagesListViewModel viewModel)
        {
            // Detaches the previous view model so its updates no longer move this control's scroll
            // position.
            if (_viewModel != null)
            {
                _viewModel.ConversationUpdated -= OnConversationUpdated;
                _viewModel.ConversationReset -= OnConversationReset;
            }
            ComposingModel = viewModel;
            DataContext = _viewModel;
            // Remove-then-add keeps a single service subscription across repeated SetDataContext
            // and Loaded calls.
            Services.ServiceManager.Instance.ChatService.ConversationUpdated -= OnChatRoomUpdated;
            Services.ServiceManager.Instance.ChatService.ConversationUpdated += OnChatRoomUpdated;

            // Subscribe to notification when the message are loaded so that we can scroll at 
            // desired initial position
            ComposingModel.ConversationUpdated += OnConversationUpdated;
            ComposingModel.ConversationReset += OnConversationReset;
        }

        #endregion

        #region Event Handlers
        private void OnConversationUpdated(object sender, EventArgs e)
        {
            ScrollToEnd();
        }

        private void OnConversationReset(object sender, Chat e)
        {
            // Re-posts itself to the dispatcher thread when raised elsewhere, because the scroll
            // viewer may only be touched on the UI thread.
            if (Services.ServiceManager.Instance.Dispatcher.Thread != Thread.CurrentThread)
            {
                Services.ServiceManager.Instance.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new EventHandler<Chat>(OnConversationReset), sender, new object[] { e });
                return;
            }
            try
            {
                // The viewer is null until Loaded has found it, so a reset before that does
                // nothing. Any exception from the scroll is swallowed.
                _messageScrollView?.ScrollToEnd();
                _messageScrollView?.UpdateLayout();
            }
            catch (Exception) { }
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            Services.ServiceManager.Instance.ChatService.ConversationUpdated -= OnChatRoomUpdated;
            Services.ServiceManager.Instance.ChatService.ConversationUpdated += OnChatRoomUpdated;
            // Expects the list's first visual child to be a Border wrapping a ScrollViewer. If
            // either cast fails, _messageScrollView stays null and the scroll code elsewhere skips
            // its work.
            if (System.Windows.Media.VisualTreeHelper.GetChild(MessageListView, 0) is Border border)
            {
                _messageScrollView = System.Windows.Media.VisualTreeHelper.GetChild(border, 0) as ScrollViewer;

                if (_messageScrollView != null)
                {
                    // PART_VerticalScrollBar is the WPF template part name of a ScrollViewer's
                    // vertical bar.
                    verticalScrollBar = _messageScrollView.Template.FindName("PART_VerticalScrollBar", _messageScrollView) as ScrollBar;
                    if (verticalScrollBar != null)
                    {
                        verticalScrollBar.Scroll += OnVerticalThumbMoved;
                        verticalScrollBar.MouseWheel += OnVerticalMouseWheel;
                    }
                }
            }
        }

        private void OnVerticalMouseWheel(object sender, MouseWheelEventArgs e)
        {
            _loadMoreMessages = true;
        }

        // To be invoked when user scrolls the chat list panel
        private void OnVerticalThumbMoved(object sender, ScrollEventArgs e)
        {
            // A drag in progress blocks loading. When the drag ends at the very top, older
            // messages are loaded. The cast truncates, so a final value of 0.7 counts as 0.
            switch (e.ScrollEventType)
            {
                case ScrollEventType.ThumbTrack:
                    _loadMoreMessages = false;
                    break;

                case ScrollEventType.EndScroll:
                    _loadMoreMessages = true;
                    if ((int)e.NewValue == 0)
                    {
                        LoadMoreMessages(_lastOffset);
                    }
                    break;
            }
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            Services.ServiceManager.Instance.ChatService.ConversationUpdated -= OnChatRoomUpdated;
        }
        #endregion

        #region Class Methods

        /// <summary>
        /// Remembers the item at index 1 and asks the view model for MessageHistoryRange more
        /// messages. It then selects that item and scrolls it into view, so the view stays on the
        /// message the user was reading instead of jumping. With fewer than two items, nothing is
        /// restored.
        /// </summary>
        private void LoadMoreMessages(int pos)
        {
            if (ComposingModel != null)
            {
                // Load the next range of messages
                // Remember current message and make sure we restore the same conversation at the top
                // of the list

                BaseChatMessageItem selected = null;
                if (MessageListView.Items.Count > 1)
                {
                    selected = MessageListView.Items[1] as BaseChatMessageItem;
                }

                ComposingModel.LoadMoreMessages(Services.ServiceManager.Instance.ChatService.MessageHistoryRange);
                MessageListView.SelectedItem = selected;
                if (selected != null)
                {
                    MessageListView.ScrollIntoView(selected);
                }
            }
        }

        private void OnChatRoomUpdated(object sender, core.Events.ConversationUpdatedEventArgs e)
        {
            if (e.Conversation == null)
            {
                // System generated message. No need to process
                return;
            }

            // Only an update to the selected conversation moves the view.
            if (e.Conversation.IsSelected)
            {
                ScrollToEnd();
            }
        }

        /// <summary>
        /// Marshals itself to the dispatcher thread. It then scrolls to the chat's saved
        /// ScrollPosition, or to the bottom when the position is -1 or no chat is bound. For
        /// example, ScrollPosition 240 moves to offset 240, while -1 moves to the end.
        /// </summary>
        private void ScrollToEnd()
        {
            if (Services.ServiceManager.Instance.Dispatcher.Thread != Thread.CurrentThread)
            {
                Services.ServiceManager.Instance.Dispatcher.BeginInvoke(new Action(ScrollToEnd));
                return;
            }
            try
            {
                // Cleared so that a programmatic scroll reaching offset 0 during UpdateLayout is
                // not taken as the user reaching the top.
                _loadMoreMessages = false;
                if (_messageScrollView != null)
                {
                    if ((ComposingModel != null) && (ComposingModel.Chat != null))
                    {
                        if (ComposingModel.Chat?.ScrollPosition == -1)
                        {
                            _messageScrollView.ScrollToEnd();
                        }
                        else
                        {
                            _messageScrollView.ScrollToVerticalOffset(ComposingModel.Chat.ScrollPosition);
                        }
                    }
                    else
                    {
                        _messageScrollView.ScrollToEnd();
                    }
                    _messageScrollView.UpdateLayout();
                }
                _loadMoreMessages = true;
            }
            catch (Exception) { }

        }

        private void OnMessageKeyDown(object sender, KeyEventArgs e)
        {
            // Enter sends the message through the view model's command, and only if the command
            // can execute.
            if (e.Key == Key.Enter)
            {
                if (ComposingModel.SendMessageCommand.CanExecute(null))
                {
                    ComposingModel.SendMessageCommand.Execute(null);
                }
            }
        }

        private void OnTextInput(object sender, TextCompositionEventArgs e)
        {
            // Calls SendRemoteComposing on every text input, if a view model is set.
            ComposingModel?.SendRemoteComposing();
        }

        private void OnScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            int offset = 0;
            try
            {
                // Convert.ToInt32 rounds to the nearest integer, with halves to even, so 12.5
                // becomes 12 and 13.5 becomes 14. On overflow the offset stays 0.
                offset = Convert.ToInt32(e.VerticalOffset);
            }
            catch (OverflowException)
            {
            }

            // Returning when the offset equals the saved position stops ScrollToEnd's own restore
            // from being saved again or triggering a load.
            if (ComposingModel == null || ComposingModel.Chat == null || ComposingModel.Chat.ScrollPosition == offset)
            {
                // Nothing to be done
                return;
            }

            // Trace: the first offset of 0 triggers ScrollToEnd and returns without saving. Later,
            // moving from 300 to 0 with loading allowed calls LoadMoreMessages once. Then
            // _lastOffset becomes 0, which blocks a repeat load until the view leaves the top.
            if (offset == 0)
            {
                if(_initialScroll)
                {
                    _initialScroll = false;
                    ScrollToEnd();
                    return;
                }
                else if (_loadMoreMessages && _lastOffset != 0) // At top of the chat list.
                {
                    LoadMoreMessages(offset);
                }
            }

            // Recorded before saving, so the next change can tell whether the view was already at
            // the top.
            _lastOffset = offset;

            // Remember where we are
            ComposingModel.SetChatScrollPos(offset);
        }

        /// <summary>
        /// Every change to the search box text becomes the view model's MessageSearchCriteria.
        /// </summary>
        private void FilterMessages(object sender, TextChangedEventArgs e)
        {
            // Filter conversations...
            ComposingModel.MessageSearchCriteria = MsgSearchBox.Text;
        }

        #endregion
    }
}
