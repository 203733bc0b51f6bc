/*
 * Keeps each line's conversations in memory and in one XML file per line, in two layers. _stored
 * holds every message of a chat, oldest first, and is what Save writes. Chat.Messages holds only
 * the messages shown so far, plus a day separator for each day that has some. Conversations reads
 * a line's file on first use and shows the newest MessageHistoryRange messages of each chat;
 * LoadMoreMessages pages in older ones, counted by LastMsgOffset. Sending and receiving both
 * append to _stored, count the message as shown, save and then call Show. The service's own events
 * are raised after _lock is released.
 */
using com.daldator.eqall.core.Enums;
using com.daldator.eqall.core.Events;
using com.daldator.eqall.core.Interfaces;
using com.daldator.eqall.core.linphone;
using com.daldator.eqall.core.Model;
using log4net;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace com.daldator.eqall.core.Services
{
    /// <summary>
    /// The conversations of each line with their messages, kept in Chats_&lt;AccountID&gt;.xml under
    /// the storage path. A chat shows its newest messages first and older ones on request; each
    /// day of shown messages is headed by a separator message. Messages go out and come in
    /// through the engine.
    /// </summary>
    public class ChatsService : IChatService
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(ChatsService));

        private readonly ServiceManagerBase _manager;
        // The conversations per AccountID, and every stored message of each conversation, oldest first.
        private readonly Dictionary<string, List<Chat>> _chats = new Dictionary<string, List<Chat>>();
        /// <summary>
        /// Chat compares by line id and remote user, so any Chat with the same identity finds the
        /// same stored list.
        /// </summary>
        private readonly Dictionary<Chat, List<ChatMessage>> _stored = new Dictionary<Chat, List<ChatMessage>>();
        /// <summary>
        /// One lock guards both dictionaries and the per-line files.
        /// </summary>
        private readonly object _lock = new object();
        /// <summary>
        /// Stops a repeated Start from subscribing the handlers twice, which would store every
        /// incoming message twice.
        /// </summary>
        private bool _engineHooked;

        public event EventHandler ServiceStarted;
        public event EventHandler ServiceStopped;
        public event EventHandler<ConversationEventArgs> ConversationStarted;
        public event EventHandler<ConversationEventArgs> ConversationClosed;
        public event EventHandler<ChatMessage> NewMessageReceived;
        public event EventHandler<ConversationUpdatedEventArgs> ConversationUpdated;
        public event EventHandler<RemoteComposingEventArgs> RemoteIsComposing;
        public event EventHandler<ConversationEventArgs> ConversationUnReadStateChanged;

        public ChatsService(ServiceManagerBase manager)
        {
            _manager = manager;
        }

        public bool IsStopped { get; private set; } = true;

        /// <summary>
        /// How many messages a chat shows when its line is first loaded, and the usual page size
        /// for older ones.
        /// </summary>
        public int MessageHistoryRange => 20;

        /// <summary>
        /// Loads the conversations of every stored line and listens to the engine. It is called
        /// more than once (before and after the lines are loaded): a later call loads the lines
        /// that are new since.
        /// </summary>
        public bool Start()
        {
            // Conversations returns the cached list for a line already read, so only lines not
            // seen before touch their file here.
            foreach (var account in _manager.AccountService.GetAccountsList())
            {
                Conversations(account);
            }
            if (!_engineHooked)
            {
                _engineHooked = true;
                _manager.LinphoneService.ChatMessageReceivedEvent += OnMessageReceived;
                _manager.LinphoneService.ChatMessageStateChangedEvent += OnMessageStateChanged;
                _manager.LinphoneService.RemoteComposingEvent += OnRemoteComposing;
            }
            IsStopped = false;
            ServiceStarted?.Invoke(this, EventArgs.Empty);
            return true;
        }

        public bool Stop()
        {
            if (_engineHooked)
            {
                _engineHooked = false;
                _manager.LinphoneService.ChatMessageReceivedEvent -= OnMessageReceived;
                _manager.LinphoneService.ChatMessageStateChangedEvent -= OnMessageStateChanged;
                _manager.LinphoneService.RemoteComposingEvent -= OnRemoteComposing;
            }
            IsStopped = true;
            ServiceStopped?.Invoke(this, EventArgs.Empty);
            return true;
        }

        public IEnumerable<Chat> GetConversations(Account account)
        {
            if (account == null)
                return new List<Chat>();
            lock (_lock)
            {
                // Newest activity first; the list is a new copy, but the chats in it are shared.
                return Conversations(account).OrderByDescending(c => c.LastActivity).ToList();
            }
        }

        public Chat FindOrCreateChat(Account account, string domain, string username)
        {
            if (account == null || string.IsNullOrWhiteSpace(username))
                return null;
            int at = username.IndexOf('@');
            if (at > 0)
            {
                domain = username.Substring(at + 1);
                username = username.Substring(0, at);
            }
            Chat chat;
            lock (_lock)
            {
                var chats = Conversations(account);
                // Matches on the remote user alone. An existing chat is returned without saving or
                // raising any event.
                chat = chats.FirstOrDefault(c => c.RemoteUser == username);
                if (chat != null)
                    return chat;
                chat = NewChat(account, username, domain);
                chats.Add(chat);
                // Saved at once, so even a chat with no messages is written to the file.
                Save(account);
            }
            ConversationStarted?.Invoke(this, new ConversationEventArgs(chat));
            return chat;
        }

        /// <summary>
        /// Makes the chat the selected one (null: none).
        /// </summary>
        public void ActivateChat(Chat chat)
        {
            lock (_lock)
            {
                // Clears the selection on every line, so at most one chat is selected; passing
                // null leaves none.
                foreach (var c in _chats.Values.SelectMany(l => l))
                {
                    c.IsSelected = c.Equals(chat);
                }
            }
            if (chat != null)
                ConversationUpdated?.Invoke(this, new ConversationUpdatedEventArgs(chat));
        }

        public void MarkChatAsRead(Chat chat)
        {
            // A chat that is already read is neither saved nor reported.
            if (chat == null || chat.UnreadMsgCount == 0)
                return;
            lock (_lock)
            {
                chat.UnreadMsgCount = 0;
                Save(chat.Account);
            }
            ConversationUnReadStateChanged?.Invoke(this, new ConversationEventArgs(chat));
        }

        /// <summary>
        /// Shows up to count older stored messages of the chat (all of them with all true).
        /// LastMsgOffset counts the messages shown, from the newest.
        /// </summary>
        public void LoadMoreMessages(Chat chat, int count, bool all)
        {
            List<ChatMessage> older;
            lock (_lock)
            {
                List<ChatMessage> stored;
                if (chat == null || !_stored.TryGetValue(chat, out stored))
                    return;
                int shown = Math.Max(chat.LastMsgOffset, 0);
                // With 50 stored messages and the offset at -1, shown is 0 and take is 20.
                // Skip(30).Take(20) picks the newest 20 and sets the offset to 20. The next call
                // takes indices 10 to 29, the one after that takes 0 to 9, and after that take is
                // 0 and nothing happens.
                int take = all ? stored.Count - shown : Math.Min(count, stored.Count - shown);
                if (take <= 0)
                    return;
                // Reversed so that the newest of the page is shown first; Chat.AddMessage still
                // files each message by time.
                older = stored.Skip(stored.Count - shown - take).Take(take).Reverse().ToList();
                chat.LastMsgOffset = shown + take;
            }
            older.ForEach(m => Show(chat, m));
        }

        public void ComposeAndSendMessage(Chat chat, string text, string remote, int port)
        {
            if (chat == null || string.IsNullOrEmpty(text))
                return;
            // The text goes to "sip:" plus remote as given, while attachments and resends are
            // addressed through RemoteUri.
            Send(chat, new ChatMessage { Text = text, ContentType = MessageContentType.Text }, "sip:" + remote);
        }

        /// <summary>
        /// Sends the file at filePath.
        /// </summary>
        public void SendAttachment(Chat chat, string filePath, MessageContentType type)
        {
            if (chat == null || string.IsNullOrEmpty(filePath))
                return;
            // The file name becomes the text, so it is what the chat preview and filtering see.
            Send(chat, new ChatMessage { Text = Path.GetFileName(filePath), FilePath = filePath, ContentType = type }, RemoteUri(chat));
        }

        public void ResendChatMessage(ChatMessage message)
        {
            if (message?.Chat == null || message.Direction != MessageDirection.Outgoing)
                return;
            // The message is handed to the engine again as it is, with its StorageId and its place
            // in the chat unchanged.
            message.State = ChatMessageState.InProgress;
            _manager.LinphoneService.SendChatMessage(message.Chat.Account, RemoteUri(message.Chat), message);
        }

        public void DeleteChatMessage(Chat chat, string storageId)
        {
            ChatMessage message;
            lock (_lock)
            {
                List<ChatMessage> stored;
                if (chat == null || !_stored.TryGetValue(chat, out stored))
                    return;
                // No match gives null, and the overload below then returns without doing anything.
                message = stored.FirstOrDefault(m => m.StorageId == storageId);
            }
            DeleteChatMessage(chat, message);
        }

        /// <summary>
        /// Deletes a message; the separator of its day goes with the last message of the day. A
        /// separator itself is only taken off the chat.
        /// </summary>
        public void DeleteChatMessage(Chat chat, ChatMessage message)
        {
            if (chat == null || message == null)
                return;
            ChatMessage separator = null;
            lock (_lock)
            {
                List<ChatMessage> stored;
                // Separators are never stored; Remove returns false for an unknown message, so
                // nothing is saved in that case.
                if (!message.IsSeparator && _stored.TryGetValue(chat, out stored) && stored.Remove(message))
                {
                    // LastMsgOffset counts shown messages from the newest. Lowering it only for a
                    // shown message keeps the next LoadMoreMessages page aligned with _stored.
                    if (chat.Messages.Contains(message))
                        chat.LastMsgOffset--;
                    Save(chat.Account);
                }
                if (!message.IsSeparator)
                {
                    // The separator of the message's day loses this message; it is kept for
                    // removal only when no messages of that day remain under it.
                    separator = Separator(chat, message.Time);
                    separator?.DailyMessages.Remove(message);
                    if (separator?.DailyMessages.Count > 0)
                        separator = null;
                }
            }
            // Chat.RemoveMessage raises ChatMessageRemoved only when the message was on the chat.
            chat.RemoveMessage(message);
            if (separator != null)
                chat.RemoveMessage(separator);
        }

        /// <summary>
        /// Deletes the whole conversation and raises ConversationClosed.
        /// </summary>
        public void DeleteChat(Chat chat)
        {
            if (chat == null)
                return;
            lock (_lock)
            {
                // A chat that is not in its line's list ends the call with no save and no event.
                if (!Conversations(chat.Account).Remove(chat))
                    return;
                // The stored messages go too, so the following Save writes the file without this
                // chat.
                _stored.Remove(chat);
                Save(chat.Account);
            }
            ConversationClosed?.Invoke(this, new ConversationEventArgs(chat));
        }

        public void SendRemoteComposing(Chat chat)
        {
            if (chat != null)
                _manager.LinphoneService.SendComposing(chat.Account, RemoteUri(chat));
        }

        private void Send(Chat chat, ChatMessage message, string remoteUri)
        {
            // The message is filled in, stored, counted as shown and saved in the InProgress state
            // before the engine gets it.
            message.Chat = chat;
            message.Direction = MessageDirection.Outgoing;
            message.Time = DateTime.Now;
            message.StorageId = Guid.NewGuid().ToString("N");
            message.State = ChatMessageState.InProgress;
            lock (_lock)
            {
                // The chat must have been created by NewChat, through FindOrCreateChat or a loaded
                // file, so that _stored holds its list.
                _stored[chat].Add(message);
                // Max turns the unset -1 into 0 before counting the new message, so the first
                // message gives 1.
                chat.LastMsgOffset = Math.Max(chat.LastMsgOffset, 0) + 1;
                Save(chat.Account);
            }
            Show(chat, message);
            ConversationUpdated?.Invoke(this, new ConversationUpdatedEventArgs(chat));
            _manager.LinphoneService.SendChatMessage(chat.Account, remoteUri, message);
        }

        private void OnMessageStateChanged(object sender, ChatMessage message)
        {
            if (message?.Chat == null)
                return;
            lock (_lock)
            {
                // A state change rewrites the whole file of the message's line.
                Save(message.Chat.Account);
            }
        }

        private void OnMessageReceived(Account account, string fromUser, string fromDomain, string text, MessageContentType type)
        {
            // This also splits "user@domain" and may raise ConversationStarted before the message
            // is stored.
            var chat = FindOrCreateChat(account, fromDomain, fromUser);
            if (chat == null)
                return;
            var message = new ChatMessage
            {
                Chat = chat,
                Text = text,
                Direction = MessageDirection.Incoming,
                ContentType = type,
                Time = DateTime.Now,
                StorageId = Guid.NewGuid().ToString("N"),
                State = ChatMessageState.Delivered
            };
            // A message that has arrived ends the remote typing indicator.
            chat.IsRemoteComposing = false;
            lock (_lock)
            {
                _stored[chat].Add(message);
                chat.LastMsgOffset = Math.Max(chat.LastMsgOffset, 0) + 1;
                // Only chats that are not selected collect unread messages.
                if (!chat.IsSelected)
                    chat.UnreadMsgCount++;
                Save(account);
            }
            Show(chat, message);
            // Raised so that the cleared typing indicator reaches listeners.
            RemoteIsComposing?.Invoke(this, new RemoteComposingEventArgs(chat));
            LOG.Info($"[{account.RegistrationUser}] Message from {fromUser}");
            // The chat is the sender here, not the service.
            NewMessageReceived?.Invoke(chat, message);
            ConversationUnReadStateChanged?.Invoke(this, new ConversationEventArgs(chat));
            ConversationUpdated?.Invoke(this, new ConversationUpdatedEventArgs(chat));
        }

        private void OnRemoteComposing(Account account, string fromUser, string fromDomain, bool composing)
        {
            if (account == null)
                return;
            Chat chat;
            lock (_lock)
            {
                // Matches on the remote user alone; typing from someone without a chat is ignored
                // and creates no chat.
                chat = Conversations(account).FirstOrDefault(c => c.RemoteUser == fromUser);
            }
            if (chat == null)
                return;
            chat.IsRemoteComposing = composing;
            // The info text is set even when composing stops, so listeners should go by
            // IsRemoteComposing.
            chat.RemoteComposingInfo = fromUser + " is typing...";
            RemoteIsComposing?.Invoke(this, new RemoteComposingEventArgs(chat));
        }

        /// <summary>
        /// Puts a stored message on the chat, under the separator of its day (made when missing).
        /// </summary>
        private void Show(Chat chat, ChatMessage message)
        {
            ChatMessage separator;
            bool isNew = false;
            lock (_lock)
            {
                // The separator's Time is the day's midnight, and it is added before the message.
                // Chat.AddMessage therefore places it ahead of every message of that day,
                // including one at exactly 00:00.
                separator = Separator(chat, message.Time);
                if (separator == null)
                {
                    separator = new ChatMessage { Chat = chat, Time = message.Time.Date, IsSeparator = true };
                    isNew = true;
                }
                separator.DailyMessages.Add(message);
            }
            if (isNew)
                chat.AddMessage(separator);
            chat.AddMessage(message);
        }

        private static ChatMessage Separator(Chat chat, DateTime time)
        {
            // Only shown messages are searched, so a day whose messages are all unshown has no
            // separator yet.
            return chat.Messages.FirstOrDefault(m => m.IsSeparator && m.Time == time.Date);
        }

        private string RemoteUri(Chat chat)
        {
            return $"sip:{chat.Username}@{(string.IsNullOrEmpty(chat.Domain) ? chat.Account.DefaultDomain : chat.Domain)}:{chat.Account.DefaultPort}";
        }

        private Chat NewChat(Account account, string username, string domain)
        {
            var chat = new Chat(account, username, domain)
            {
                Contact = new Contact(new ContactID(username + "@" + domain)) { Username = username }
            };
            // Each new chat starts with an empty store, replacing any list held for an equal chat.
            _stored[chat] = new List<ChatMessage>();
            return chat;
        }

        // The line's conversations, read from its file on first use. Called under the lock.
        private List<Chat> Conversations(Account account)
        {
            List<Chat> chats;
            // A line's file is read only once; a line without a file caches an empty list.
            if (_chats.TryGetValue(account.AccountID, out chats))
                return chats;
            chats = new List<Chat>();
            // The list is cached before reading, so after a read error the chats read so far stay,
            // and the file is not read again.
            _chats[account.AccountID] = chats;
            string path = FilePath(account);
            if (!File.Exists(path))
                return chats;
            try
            {
                foreach (var element in XElement.Load(path).Elements("Chat"))
                {
                    var chat = NewChat(account, (string)element.Attribute("user"), (string)element.Attribute("domain"));
                    // A missing unread attribute counts as 0.
                    chat.UnreadMsgCount = (int?)element.Attribute("unread") ?? 0;
                    foreach (var m in element.Elements("Message"))
                    {
                        // Enum.Parse throws on a missing or unknown attribute. The catch below
                        // then stops reading the rest of the file.
                        _stored[chat].Add(new ChatMessage
                        {
                            Chat = chat,
                            Text = m.Value,
                            FilePath = (string)m.Attribute("file"),
                            Direction = (MessageDirection)Enum.Parse(typeof(MessageDirection), (string)m.Attribute("direction")),
                            ContentType = (MessageContentType)Enum.Parse(typeof(MessageContentType), (string)m.Attribute("type")),
                            Time = DateTime.Parse((string)m.Attribute("time"), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
                            StorageId = (string)m.Attribute("id"),
                            State = (ChatMessageState)Enum.Parse(typeof(ChatMessageState), (string)m.Attribute("state"))
                        });
                    }
                    chats.Add(chat);
                    // Each loaded chat shows its newest MessageHistoryRange messages under day
                    // separators.
                    LoadMoreMessages(chat, MessageHistoryRange, false);
                }
            }
            catch (Exception ex)
            {
                LOG.Error($"Failed to read conversations {path}: {ex.Message}");
            }
            return chats;
        }

        // Called under the lock.
        private void Save(Account account)
        {
            string path = FilePath(account);
            try
            {
                // Rewrites the whole file from _stored, oldest first, for every chat of the line.
                // A null FilePath adds no attribute, because XElement skips null content, and the
                // text becomes the element's value. The time uses the round-trip "o" format that
                // Conversations parses back with RoundtripKind.
                new XElement("Chats", Conversations(account).Select(c => new XElement("Chat",
                    new XAttribute("user", c.RemoteUser),
                    new XAttribute("domain", c.Domain ?? string.Empty),
                    new XAttribute("unread", c.UnreadMsgCount),
                    _stored[c].Select(m => new XElement("Message",
                        new XAttribute("id", m.StorageId),
                        new XAttribute("direction", m.Direction),
                        new XAttribute("type", m.ContentType),
                        new XAttribute("time", m.Time.ToString("o", CultureInfo.InvariantCulture)),
                        new XAttribute("state", m.State),
                        m.FilePath == null ? null : new XAttribute("file", m.FilePath),
                        m.Text))))).Save(path);
            }
            catch (Exception ex)
            {
                LOG.Error($"Failed to save conversations {path}: {ex.Message}");
            }
        }

        private string FilePath(Account account)
        {
            // Each character that is not allowed in a file name becomes "_", so "a/b" gives
            // "Chats_a_b.xml".
            string name = string.Join("_", account.AccountID.Split(Path.GetInvalidFileNameChars()));
            return _manager.BuildStoragePath("Chats_" + name + ".xml");
        }
    }
}
