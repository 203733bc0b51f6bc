using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using com.daldator.eqall.core.Events;
using com.daldator.eqall.core.Interfaces;
using com.daldator.eqall.core.Model;
using com.daldator.eqall.windows.Args;
using com.daldator.eqall.windows.CustomControls.Messaging;
using com.daldator.eqall.windows.Interfaces;
using com.daldator.eqall.windows.Services;

namespace com.daldator.eqall.windows.ViewModel
{
    /// <summary>
    /// The conversations of the default account, newest first, as ChatListCtrl shows them. The
    /// list follows the chat service: it is read again on every conversation event, on the
    /// service start and on a default-account change, always on the UI thread.
    /// </summary>
    public class ConversationListViewModel : ViewModelBase, ISubscribeEvents
    {
        private static readonly log4net.ILog LOG = log4net.LogManager.GetLogger(typeof(ConversationListViewModel));
        private readonly IChatService _chatSvc;
        private readonly ContactsViewModel _contactsModel;

        public event EventHandler<int> UnreadMessagesCountChanged;
        public event EventHandler<StartChatEventArgs> StartChatRequested;
        public event EventHandler<NewMessagePopupEventArgs> NewMessageReceived;

        public ConversationListViewModel(IChatService chatService, ContactsViewModel contacts)
        {
            _chatSvc = chatService;
            _contactsModel = contacts;
        }

        public ObservableCollection<ChatItemCtrl> Conversations { get; } = new ObservableCollection<ChatItemCtrl>();

        /// <summary>
        /// The list's model of the chat; a chat not listed yet is added on top, so every chat
        /// that can receive messages has one.
        /// </summary>
        public ChatViewModel FindChatModel(Chat chat)
        {
            if (chat == null)
                return null;
            ChatItemCtrl item = Conversations.FirstOrDefault(c => chat.Equals(c.ChatModel.Chat));
            if (item == null)
            {
                // The contact list's row when its username is the chat's (a popup opens the chat
                // by that username; an Outlook contact's is its name), else one made from the
                // chat's own contact.
                ContactViewModel contact = _contactsModel.GetContact(chat.Contact.Username);
                ChatViewModel model = new ChatViewModel()
                {
                    Chat = chat,
                    Account = chat.Account,
                    ContactModel = (contact?.Contact?.Username == chat.Contact.Username) ? contact : new ContactViewModel(chat.Contact)
                };
                model.AddStartChatMethod(OnStartChatRequested);
                model.AddDeleteChatMethod(OnDeleteChatRequested);
                item = new ChatItemCtrl(model);
                Conversations.Insert(0, item);
            }
            return item.ChatModel;
        }

        private void RefreshConversations()
        {
            List<Chat> chats = (App.DefaultAccount == null) ? new List<Chat>() : _chatSvc.GetConversations(App.DefaultAccount).ToList();
            foreach (ChatItemCtrl item in Conversations.Where(c => !chats.Contains(c.ChatModel.Chat)).ToList())
            {
                item.ChatModel.RemoveStartChatMethod(OnStartChatRequested);
                item.ChatModel.RemoveDeleteChatMethod(OnDeleteChatRequested);
                Conversations.Remove(item);
            }
            for (int i = 0; i < chats.Count; i++)
            {
                ChatViewModel model = FindChatModel(chats[i]);
                int index = Conversations.IndexOf(Conversations.First(c => c.ChatModel == model));
                if (index != i)
                    Conversations.Move(index, i);
                // Set again so that the item reads the unread count and the preview anew.
                model.Chat = chats[i];
                model.IsComposing = chats[i].IsRemoteComposing;
            }
            UnreadMessagesCountChanged?.Invoke(this, chats.Sum(c => c.UnreadMsgCount));
        }

        #region Event Handlers
        private void OnStartChatRequested(object sender, StartChatEventArgs e)
        {
            StartChatRequested?.Invoke(sender, e);
        }

        private void OnDeleteChatRequested(object sender, ChatViewModel e)
        {
            LOG.Info("Deleting chat " + e.Chat?.Contact?.Username);
            _chatSvc.DeleteChat(e.Chat);
        }

        private void OnConversationsChanged(object sender, EventArgs e)
        {
            if (!ServiceManager.Instance.Dispatcher.Thread.Equals(Thread.CurrentThread))
            {
                ServiceManager.Instance.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new EventHandler<EventArgs>(OnConversationsChanged), sender, e);
                return;
            }
            RefreshConversations();
        }

        /// <summary>
        /// A message for a chat that is not open shows as a popup; the list shows it either way.
        /// </summary>
        private void OnNewMessageReceived(object sender, ChatMessage e)
        {
            if (!ServiceManager.Instance.Dispatcher.Thread.Equals(Thread.CurrentThread))
            {
                ServiceManager.Instance.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new EventHandler<ChatMessage>(OnNewMessageReceived), sender, e);
                return;
            }
            RefreshConversations();
            if (e.Chat.IsSelected)
                return;
            ChatViewModel chatModel = FindChatModel(e.Chat);
            NewMessageReceived?.Invoke(this, new NewMessagePopupEventArgs(new ChatMessageViewModel()
            {
                Chat = e.Chat,
                Message = e,
                ContactModel = chatModel.ContactModel,
                ReplyAllowed = true
            }, true));
        }
        #endregion

        #region ISubscribeEvents
        public void SubscribeForEvents()
        {
            _chatSvc.ServiceStarted += OnConversationsChanged;
            _chatSvc.ConversationStarted += OnConversationsChanged;
            _chatSvc.ConversationClosed += OnConversationsChanged;
            _chatSvc.ConversationUpdated += OnConversationsChanged;
            _chatSvc.ConversationUnReadStateChanged += OnConversationsChanged;
            _chatSvc.RemoteIsComposing += OnConversationsChanged;
            _chatSvc.NewMessageReceived += OnNewMessageReceived;
            ServiceManager.Instance.DefaultAccountChanged += OnConversationsChanged;
        }

        public void UnsubscribeEvents()
        {
            _chatSvc.ServiceStarted -= OnConversationsChanged;
            _chatSvc.ConversationStarted -= OnConversationsChanged;
            _chatSvc.ConversationClosed -= OnConversationsChanged;
            _chatSvc.ConversationUpdated -= OnConversationsChanged;
            _chatSvc.ConversationUnReadStateChanged -= OnConversationsChanged;
            _chatSvc.RemoteIsComposing -= OnConversationsChanged;
            _chatSvc.NewMessageReceived -= OnNewMessageReceived;
            ServiceManager.Instance.DefaultAccountChanged -= OnConversationsChanged;
        }

        public void UpdateNotifications()
        {
            RefreshConversations();
        }
        #endregion
    }
}
