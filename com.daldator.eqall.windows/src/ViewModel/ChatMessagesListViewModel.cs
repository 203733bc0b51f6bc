/*
 * Backs a single open chat conversation. It keeps an observable list of message controls built
 * from the active Chat's messages and exposes them through a filtered view sorted by time.
 * SetActiveChatContact selects or creates the chat through the chat service and rebuilds the list.
 * The Chat setter then routes that chat's message added and removed events here, so the list is
 * updated one item at a time. Outgoing text passes from the commands into a MessageProcessor queue
 * and reaches the chat service only after SubscribeForEvents has hooked MessageSent and started
 * the processor. Handlers that may run off the UI thread re-post themselves to the ServiceManager
 * dispatcher before touching bound state, and a three-second timer clears the remote-composing
 * text.
 */
using com.daldator.eqall.core.Model;
using com.daldator.eqall.windows.Model;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Threading;
using System.Windows.Data;
using com.daldator.eqall.windows.Interfaces;
using com.daldator.eqall.windows.CustomControls.Messaging;
using com.daldator.eqall.core.Enums;
using System.Timers;
using com.daldator.eqall.core.Interfaces;
using com.daldator.eqall.windows.Services;
using com.daldator.eqall.windows.Args;
using com.daldator.eqall.core.Events;
using com.daldator.eqall.core.Extensions;

namespace com.daldator.eqall.windows.ViewModel
{
    public class ChatMessagesListViewModel : ViewModelBase, IEquatable<ChatMessagesListViewModel>, ISubscribeEvents
    {
        #region Events
        /// <summary>
        /// Raised at the end of SetActiveChatContact, after the message list has been rebuilt for a
        /// newly chosen chat.
        /// </summary>
        public event EventHandler<EventArgs> ConversationUpdated;
        /// <summary>
        /// Raised by ResetChat with the chat being closed, before Chat and ChatModel are set to
        /// null, so handlers still receive the old chat.
        /// </summary>
        public event EventHandler<Chat> ConversationReset;
        public event EventHandler GoToChatsRequested;
        /// <summary>
        /// Carries ReceiverAddress together with the value false.
        /// </summary>
        public event EventHandler<MakeCallEventArgs> MakeCallRequested;
        /// <summary>
        /// Raised with the replied ChatMessageViewModel as sender, after the reply has been queued.
        /// </summary>
        public event EventHandler MessageReplied;
        #endregion
        #region Fields

        private static readonly log4net.ILog LOG = log4net.LogManager.GetLogger(typeof(ChatMessagesListViewModel));
        private string _messageText;
        private readonly IChatService _chatSvc;
        /// <summary>
        /// Reset to false whenever SetActiveChatContact loads a different chat.
        /// </summary>
        private bool _isMessagesLoaded = false;
        private ICollectionView messagesListView;
        private ObservableCollection<BaseChatMessageItem> _chatMessagesList;
        /// <summary>
        /// Outgoing queue whose MessageSent event is handled by OnSendMessage once
        /// SubscribeForEvents has run.
        /// </summary>
        private MessageProcessor _messageProcessor = new MessageProcessor();
        string _receiverAddress;
        private Chat _chat;
        #endregion
        #region Members
        /// <summary>
        /// Created lazily so the constructor can bind the default collection view to it. The same
        /// collection object is the lock target wherever items are added, removed or cleared.
        /// </summary>
        private ObservableCollection<BaseChatMessageItem> Messages
        {
            get
            {
                if (_chatMessagesList == null)
                    _chatMessagesList = new ObservableCollection<BaseChatMessageItem>();
                return _chatMessagesList;
            }
            set
            {
                _chatMessagesList = value;
                OnPropertyChanged("Messages");
            }
        }
        #endregion
        #region Constructors
        /// <summary>
        /// this function is required by wpf designer to load the UserControlChatView at design time
        /// if intellisense be changed, kindly make a new blank instance before utilize it at runtime
        /// </summary>
        public ChatMessagesListViewModel()
        {
            // Not started here; it starts only when a composing notice arrives. Elapsed runs on a
            // thread-pool thread, which is why OnComposingHide checks the dispatcher thread.
            _composingHideTimer = new System.Timers.Timer();
            _composingHideTimer.Elapsed += OnComposingHide;
            _composingHideTimer.Interval = 3000;
        }

        /// <summary>
        /// Chains to the parameterless constructor so the timer exists. The view sorts by the
        /// property path Model.MessageTime ascending, so items appended at the end of Messages
        /// still appear in time order.
        /// </summary>
        public ChatMessagesListViewModel(IChatService chatMng, ConversationListViewModel conversationsModel)
            :this()
        {
            _chatSvc = chatMng;
            _conversationsModel = conversationsModel;
            this.MessagesListView = CollectionViewSource.GetDefaultView(this.Messages);
            this.MessagesListView.Filter = new Predicate<object>(FilterChatMessageList);
            this.MessagesListView.SortDescriptions.Add(new SortDescription("Model.MessageTime", ListSortDirection.Ascending));
        }
        #endregion
        #region Event Handlers

        /// <summary>
        /// Stops the timer first because System.Timers.Timer repeats by default, which keeps each
        /// composing notice to a single hide. Off the UI thread the handler re-posts itself with
        /// the same arguments, and that second call clears the text.
        /// </summary>
        private void OnComposingHide(object sender, ElapsedEventArgs e)
        {
            _composingHideTimer.Stop();
            if(!ServiceManager.Instance.Dispatcher.Thread.Equals(Thread.CurrentThread))
            {
                ServiceManager.Instance.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new EventHandler<ElapsedEventArgs>(OnComposingHide), sender, e);
                return;
            }
            this.RemoteComposingInfo = string.Empty;
        }

        private void OnConversationClosed(object sender, ConversationEventArgs e)
        {
            if (!ServiceManager.Instance.Dispatcher.Thread.Equals(Thread.CurrentThread))
            {
                ServiceManager.Instance.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new EventHandler<ConversationEventArgs>(OnConversationClosed), sender, e);
                return;
            }
        }

        /// <summary>
        /// Removes only the first item whose wrapped message matches e. The break right after
        /// Remove is required, because changing an ObservableCollection while a foreach is
        /// enumerating it throws on the next step.
        /// </summary>
        private void OnChatMessageRemoved(object sender, ChatMessage e)
        {
            if(!ServiceManager.Instance.Dispatcher.Thread.Equals(Thread.CurrentThread))
            {
                ServiceManager.Instance.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new EventHandler<ChatMessage>(OnChatMessageRemoved), sender, e);
                return;
            }
            lock(this.Messages)
            {
                foreach(BaseChatMessageItem item in Messages)
                {
                    if(item.Model.Message == e)
                    {
                        Messages.Remove(item);
                        MessagesListView.Refresh();
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Appends the new item; the view's sort by MessageTime then places it in order.
        /// </summary>
        private void OnChatMessageAdded(object sender, ChatMessage e)
        {
            if(!ServiceManager.Instance.Dispatcher.Thread.Equals(Thread.CurrentThread))
            {
                ServiceManager.Instance.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new EventHandler<ChatMessage>(OnChatMessageAdded), sender, e);
                return;
            }
            this.AddChatMessageItem(e);
            MessagesListView.Refresh();
        }

        private void OnSendMessage(object sender, SendMessageEventArgs e)
        {
            if(!ServiceManager.Instance.Dispatcher.Thread.Equals(Thread.CurrentThread))
            {
                ServiceManager.Instance.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new EventHandler<SendMessageEventArgs> (OnSendMessage), sender, e);
                return;
            }
            
            if (e.ContentType != MessageContentType.Text)
                _chatSvc.SendAttachment(e.Chat, e.Message, e.ContentType);
            else
                _chatSvc.ComposeAndSendMessage(e.Chat, e.Message,
                    string.Format("{0}@{1}:{2}", e.Chat.Contact.Username, App.DefaultAccount.DefaultDomain, App.DefaultAccount.DefaultPort),
                    App.DefaultAccount.DefaultPort);
        }
        /// <summary>
        /// If the chat's LastMsgOffset is -1 and a positive count is requested, the offset is set
        /// to 0 before the service call. With a count of zero or less it stays -1.
        /// </summary>
        internal void LoadMoreMessages(int msgCount)
        {
            if (Chat == null)
                return;
            if (Chat.LastMsgOffset == -1 && msgCount > 0)
                Chat.LastMsgOffset = 0;
            _chatSvc.LoadMoreMessages(Chat, msgCount, false);
        }

        /// <summary>
        /// The event is raised first, while Chat still holds the old chat. Setting Chat to null
        /// then detaches this view model from the old chat's add and remove events, so later
        /// messages do not land in the cleared list.
        /// </summary>
        internal void ResetChat()
        {
            ConversationReset?.Invoke(this, Chat);
            ChatModel = null;
            Chat = null;
            _chatSvc.ActivateChat(null);
            MessageText = string.Empty;
            ClearMessages();
        }

        private void ClearMessages()
        {
            lock (Messages)
            {
                Messages.Clear();
            }
        }

        /// <summary>
        /// Does nothing when no chat is active.
        /// </summary>
        internal void SetChatScrollPos(int pos)
        {
            if (Chat != null)
                Chat.ScrollPosition = pos;
        }
        #endregion

        public Chat Chat
        {
            get { return _chat; }
            // Detaches from the previous chat before switching, so only the current chat's events
            // reach this list. Assigning the same chat again detaches and reattaches it, which
            // leaves exactly one subscription.
            set
            {
                if(_chat != null)
                {
                    _chat.ChatMessageAdded -= OnChatMessageAdded;
                    _chat.ChatMessageRemoved -= OnChatMessageRemoved;
                }
                _chat = value;
                if (_chat != null)
                {
                    _chat.ChatMessageAdded += OnChatMessageAdded;
                    _chat.ChatMessageRemoved += OnChatMessageRemoved;
                }
                OnPropertyChanged("Chat");
            }
        }

        ChatViewModel _chatModel;
        public ChatViewModel ChatModel
        {
            get { return _chatModel; }
            set
            {
                _chatModel = value;
                OnPropertyChanged("ChatModel");
            }
        }
        /// <summary>
        /// A new ActionCommand is built on every read. CanSendMessage allows sending only when both
        /// the text and the receiver are non-empty.
        /// </summary>
        public ActionCommand SendMessageCommand
        {
            get
            {
                return new ActionCommand(SendMessageAction, CanSendMessage);
            }
        }

        bool CanSendMessage(object arg)
        {
            return !string.IsNullOrEmpty(MessageText) && !string.IsNullOrEmpty(ReceiverAddress);
        }

        /// <summary>
        /// If the receiver differs from the current chat's contact, or no chat is open, the view
        /// model first switches to the receiver's chat so the message is queued for it. This relies
        /// on ReceiverAddress being non-null, which CanSendMessage checks for the command path.
        /// </summary>
        internal void SendMessageAction(object args)
        {
            LOG.Debug(string.Format("Sending to {0}  Contact = {1}@{2}:{3}",
                ReceiverAddress, ReceiverAddress, App.DefaultAccount.DefaultDomain, App.DefaultAccount.DefaultPort));
            if(!ReceiverAddress.Equals(Chat?.Contact?.Username))
            {
                SetActiveChatContact(null, ReceiverAddress, null);
            }
            SendSimpleMessage(Chat, MessageText, MessageContentType.Text);
            MessageText = string.Empty;
        }
        
        /// <summary>
        /// Replies go to the model's own chat, not necessarily the active one. A null model or one
        /// with ReplyAllowed false sends nothing and raises no event.
        /// </summary>
        internal void ReplyMessageAction(ChatMessageViewModel model)
        {
            if (model == null)
                return;
            if (!model.ReplyAllowed)
                return;
            SendSimpleMessage(model.Chat, model.ReplyMessageText);
            this.MessageReplied?.Invoke(model, EventArgs.Empty);
        }

        /// <summary>
        /// Returns true in every case, so the result says nothing about whether the message was
        /// delivered.
        /// </summary>
        private bool SendSimpleMessage(Chat chat, string message, MessageContentType contentType =MessageContentType.Text)
        {
            // Sending is only queued here. The actual send runs in OnSendMessage when the
            // processor raises MessageSent, after SubscribeForEvents has started it.
            _messageProcessor.EnqueueInput(new ChatMessageViewModel()
            {
                Chat = chat,
                MessageText = message,
                ContentType = contentType
            });
            return true;
        }
        public string ReceiverAddress
        {
            get { return _receiverAddress; }
            set
            {
                _receiverAddress = value;
                OnPropertyChanged("ReceiverAddress");
            }
        }

        /// <summary>
        /// A blank or whitespace username does nothing. When chatModel is null and no ChatModel is
        /// set, the first check yields false through the null-conditional and ?? false, so the code
        /// goes on to the lookup.
        /// </summary>
        public void SetActiveChatContact(ChatViewModel chatModel, string username, 
            ContactViewModel contactModel)
        {
            LOG.Debug(string.Format("Set active ChatContact {0} Chat = {1} Active ChatModel = {2}",
                username, chatModel?.Chat, ChatModel?.GetHashCode()));
            if (string.IsNullOrWhiteSpace(username))
                return;
            // The requested chat is already shown, so it is only marked read and activated and the
            // list is kept.
            if (this.ChatModel?.Equals(chatModel) ?? false)
            {
                LOG.Debug(string.Format("Activate Chat {0} Chat = {1}", username, chatModel?.Chat));
                _chatSvc.MarkChatAsRead(ChatModel.Chat);
                _chatSvc.ActivateChat(ChatModel.Chat);
                return;
            }
            // Assigning Chat here also moves the message event subscription to the found or
            // created chat.
            this.Chat = _chatSvc.FindOrCreateChat(App.DefaultAccount, App.DefaultAccount.DefaultDomain, username);
            ChatViewModel model = _conversationsModel.FindChatModel(this.Chat);
            // A username that leads back to the already shown chat model also keeps the current
            // list.
            if(this.ChatModel?.Equals(model) ?? false)
            {
                LOG.Debug(string.Format("Activate Chat {0} Chat = {1}", username, model?.Chat));
                _chatSvc.MarkChatAsRead(ChatModel.Chat);
                _chatSvc.ActivateChat(ChatModel.Chat);
                return;
            }
            // ChatModel must be set before the loop below, because AddChatMessageItem reads
            // ChatModel.ContactModel for incoming messages.
            ChatModel = model;
            LOG.Debug(string.Format("Creating Chat {0} Chat = {1} ChatModel = {2}",
                username, chatModel?.Chat, ChatModel?.GetHashCode()));
            _chatSvc.MarkChatAsRead(Chat);
            _chatSvc.ActivateChat(Chat);
            this.IsMessagesLoaded = false;
            this.ClearMessages();
            // Rebuilds the list from every message the chat holds, in the chat's order; the view
            // sort then orders them by time.
            foreach (ChatMessage msg in Chat.Messages)
            {
                AddChatMessageItem(msg);
            }
            ConversationUpdated?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Chooses the control by message kind. Separators become DateSeparatorCtrl, incoming
        /// messages become RcvMessageCtrl with the contact model, and all others become
        /// SendMessageCtrl with a status icon and a resend hook. Every item gets the delete hook.
        /// </summary>
        private void AddChatMessageItem(ChatMessage msg)
        {
            BaseChatMessageItem item;
            ChatMessageViewModel model;
            if (msg.IsSeparator)
            {
                model = new ChatMessageViewModel()
                {
                    Message = msg
                };
                item = new DateSeparatorCtrl(model);
            }
            else if (msg.Direction == MessageDirection.Incoming)
            {
                model = new ChatMessageViewModel()
                {
                    Message = msg,
                    ContactModel = ChatModel.ContactModel
                };
                item = new RcvMessageCtrl(model);
            }
            else
            {
                model = new ChatMessageViewModel()
                {
                    Message = msg,
                    ShowStatusIcon = msg.ShowStatusIcon
                };
                model.ResendMessageRequested += OnResendMessage;
                item = new SendMessageCtrl(model);
            }
            model.DeleteMessageRequested += OnDeleteMessage;
            lock (Messages)
            {
                Messages.Add(item);
            }
        }
        #region Window prefered approach for data binding
        /// <summary>
        /// Objects that are not BaseChatMessageItem are hidden. Separators decide for themselves
        /// through FilterDailyMessage with the lowercased criteria. A regular message passes when
        /// the criteria fails NotBlank, or otherwise when its text contains the criteria.
        /// </summary>
        private bool FilterChatMessageList(object obj)
        {
            BaseChatMessageItem itm = obj as BaseChatMessageItem;

            if (itm != null)
            {
                string criteria = this.MessageSearchCriteria.ToLower();
                if (itm.IsSeparator)
                    return itm.Model.Message.FilterDailyMessage(criteria);
                return (!this.MessageSearchCriteria.NotBlank()) || FilterMessage(itm.Model, criteria);
            }
            return false;
        }

        private bool FilterMessage(ChatMessageViewModel model, string filter)
        {
            // Both sides are lowercase, since the caller passes an already lowercased filter, so a
            // filter of "hel" matches "Hello". A null MessageText would throw here.
            return (model.MessageText.ToLower().Contains(filter));
        }
        #endregion
        #region Goto Chats Commands
        public ActionCommand GoToChatCommand
        {
            get
            {
                return new ActionCommand(GoToChatAction, CanGotoChats);
            }
        }

        /// <summary>
        /// The command is always enabled.
        /// </summary>
        private bool CanGotoChats(object arg)
        {
            return true;
        }

        /// <summary>
        /// The reset runs before the event, so handlers see the cleared state.
        /// </summary>
        private void GoToChatAction(object args)
        {
            ResetChat();
            GoToChatsRequested?.Invoke(this, EventArgs.Empty);
        }
        #endregion
        #region MakeCall Commands
        public ActionCommand MakeCallCommand
        {
            get
            {
                return new ActionCommand(MakeCallAction, CanMakeCall);
            }
        }

        /// <summary>
        /// A receiver that is empty or only whitespace disables calling.
        /// </summary>
        private bool CanMakeCall(object arg)
        {
            return !string.IsNullOrWhiteSpace(ReceiverAddress);
        }

        private void MakeCallAction(object args)
        {
            MakeCallRequested?.Invoke(this, new MakeCallEventArgs(ReceiverAddress, false));
        }
        #endregion

        /// <summary>
        /// The getter never returns null. The setter raises no PropertyChanged; instead it
        /// refreshes the view, which runs FilterChatMessageList again for every item.
        /// </summary>
        public string MessageSearchCriteria
        {
            get
            {
                return _messageSearchCriteria ?? string.Empty;
            }
            set
            {
                _messageSearchCriteria = value;
                this.MessagesListView.Refresh();
            }
        }
        private string _messageSearchCriteria;

        public string RemoteComposingInfo
        {
            get
            {
                return _remoteComposingInfo;
            }
            set
            {
                _remoteComposingInfo = value;
                OnPropertyChanged("RemoteComposingInfo");
            }
        }

        /// <summary>
        /// Raises PropertyChanged only when the value actually changes.
        /// </summary>
        public bool IsMessagesLoaded
        {
            get { return _isMessagesLoaded; }
            private set
            {
                if (value != _isMessagesLoaded)
                {
                    _isMessagesLoaded = value;
                    OnPropertyChanged("IsMessagesLoaded");
                }
            }
        }

        /// <summary>
        /// Raises PropertyChanged only on a real change; SendMessageAction and ResetChat clear it
        /// to an empty string.
        /// </summary>
        public string MessageText
        {
            get
            {
                return _messageText;
            }
            set
            {
                if (_messageText != value)
                {
                    _messageText = value;
                    OnPropertyChanged("MessageText");
                }
            }
        }

        public ICollectionView MessagesListView
        {
            get
            {
                return this.messagesListView;
            }
            private set
            {
                this.messagesListView = value;
                OnPropertyChanged("MessagesListView");
            }
        }
        /// <summary>
        /// Hooked up only for outgoing items; a null message is ignored.
        /// </summary>
        private void OnResendMessage(object sender, ChatMessage chatMessage)
        {
            if (chatMessage != null)
                _chatSvc.ResendChatMessage(chatMessage);
        }

        /// <summary>
        /// For a date separator, every message of that day is deleted by storage id, and then the
        /// separator message itself is deleted. The ids are gathered into their own list before any
        /// delete call, so the deleting loop does not iterate DailyMessages directly. The view is
        /// refreshed even when the sender is not a ChatMessageViewModel.
        /// </summary>
        private void OnDeleteMessage(object sender, EventArgs e)
        {
            ChatMessageViewModel msgModel = sender as ChatMessageViewModel;
            if(msgModel != null)
            {
                if (msgModel.Message.IsSeparator)
                {
                    List<ChatMessage> dailyList = msgModel.Message.DailyMessages;
                    if (dailyList != null)
                    {
                        List<string> storageIds = new List<string>();
                        foreach (ChatMessage item in dailyList)
                        {
                            storageIds.Add(item.StorageId);
                        }
                        foreach (string storageId in storageIds)
                        {
                            _chatSvc.DeleteChatMessage(msgModel.Message.Chat, storageId);
                        }
                    }
                }
                _chatSvc.DeleteChatMessage(msgModel.Message.Chat, msgModel.Message);
            }
            this.MessagesListView.Refresh();
        }

        [NonSerialized]
        private string _remoteComposingInfo;
        #region IEquatable
        /// <summary>
        /// Two instances are equal when their Chat values are equal under object.Equals, so two
        /// instances with no chat are also equal.
        /// </summary>
        public bool Equals(ChatMessagesListViewModel other)
        {
            if (other == null)
                return false;
            if (ReferenceEquals(this, other))
                return true;
            return Equals(Chat,
                other.Chat);
        }

        /// <summary>
        /// Also requires the exact same runtime type, so a subclass instance never equals a base
        /// instance.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null) return false;
            if (ReferenceEquals(this, obj)) return true;
            return obj.GetType() == GetType() &&
                    Equals((ChatMessagesListViewModel)obj);
        }

        /// <summary>
        /// Matches Equals by using only Chat, and gives 0 when no chat is set.
        /// </summary>
        public override int GetHashCode()
        {
            return (Chat != null) ? Chat.GetHashCode() : 0;
        }
        #endregion
        #region ISubscribeEvents
        /// <summary>
        /// Handlers are attached before Start, so a MessageSent raised once the processor runs
        /// reaches OnSendMessage. Until this method runs, queued messages are not sent.
        /// </summary>
        public void SubscribeForEvents()
        {
            _messageProcessor.MessageSent += OnSendMessage;
            _chatSvc.RemoteIsComposing += OnMessageComposing;
            _chatSvc.ConversationUnReadStateChanged += OnUnreadStateChanged;
            _messageProcessor.Start();

        }

        /// <summary>
        /// Undoes SubscribeForEvents in the same order and stops the processor.
        /// </summary>
        public void UnsubscribeEvents()
        {
            _messageProcessor.MessageSent -= OnSendMessage;
            _chatSvc.RemoteIsComposing -= OnMessageComposing;
            _chatSvc.ConversationUnReadStateChanged -= OnUnreadStateChanged;
            _messageProcessor.Stop();
            // The timer is only stopped here, so a later SubscribeForEvents can use it again.
            _composingHideTimer.Stop();
        }

        public void UpdateNotifications()
        {
        }

        #endregion
        #region Modified Event Handlers for Context Free Dispatching
        /// <summary>
        /// While the conversation is open, any unread count above zero is cleared at once. Events
        /// for other conversations are ignored.
        /// </summary>
        private void OnUnreadStateChanged(object sender, ConversationEventArgs e)
        {
            if (!ServiceManager.Instance.Dispatcher.Thread.Equals(Thread.CurrentThread))
            {
                ServiceManager.Instance.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new EventHandler<ConversationEventArgs>(OnUnreadStateChanged), sender, e);
                return;
            }
            if(e.Conversation.Equals(Chat))
            {
                if (e.Conversation.UnreadMsgCount > 0)
                {
                    _chatSvc.MarkChatAsRead(e.Conversation);
                }
                
            }
        }

        /// <summary>
        /// Only notices for the active chat count. Each one stops and restarts the three-second
        /// timer, so the text clears three seconds after the last notice; notices at 0 s and 2 s
        /// clear it at about 5 s. A notice that the remote side is not composing clears the text
        /// immediately.
        /// </summary>
        private void OnMessageComposing(object sender, RemoteComposingEventArgs e)
        {
            if (!ServiceManager.Instance.Dispatcher.Thread.Equals(Thread.CurrentThread))
            {
                ServiceManager.Instance.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new EventHandler<RemoteComposingEventArgs>(OnMessageComposing), sender, e);
                return;
            }

            if (Chat != null && Chat.Equals(e.Conversation))
            {
                if (Chat.IsRemoteComposing)
                {
                    RemoteComposingInfo = Chat.RemoteComposingInfo;
                    if (_composingHideTimer.Enabled)
                        _composingHideTimer.Stop();
                    _composingHideTimer.Start();
                }
                else
                {
                    RemoteComposingInfo = "";
                }
            }
        }
        #endregion
        /// <summary>
        /// Used by SetActiveChatContact to map a Chat to its ChatViewModel.
        /// </summary>
        private ConversationListViewModel _conversationsModel;

        private System.Timers.Timer _composingHideTimer;
        /// <summary>
        /// Sends a composing notice for the open chat, and does nothing when no chat is open.
        /// </summary>
        internal void SendRemoteComposing()
        {
            if(Chat != null)
            {
                _chatSvc.SendRemoteComposing(Chat);
            }
        }
    }
}
