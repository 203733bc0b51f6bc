/*
 * Keeps the shown messages of one conversation in a time-ordered list locked on that list.
 * AddMessage and RemoveMessage change the list and then raise the matching event after the lock is
 * released. AddMessage also moves the LastMessage preview and LastActivity forward. Equality comes
 * from ChatID, so two Chat objects with the same line id and remote user count as one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using com.daldator.eqall.core.Enums;

namespace com.daldator.eqall.core.Model
{
    /// <summary>
    /// A conversation with one remote user on one line. Messages are kept in time order;
    /// adding or removing one raises ChatMessageAdded / ChatMessageRemoved, and a newer message
    /// becomes the last message. LastMsgOffset and ScrollPosition are -1 while unset.
    /// </summary>
    public class Chat : ChatID
    {
        private readonly List<ChatMessage> _messages = new List<ChatMessage>();

        public Chat(Account account, string username, string domain)
            : base(account?.AccountID, username)
        {
            Account = account;
            Username = username;
            Domain = domain;
            LastMsgOffset = -1;
            ScrollPosition = -1;
        }

        public event EventHandler<ChatMessage> ChatMessageAdded;
        public event EventHandler<ChatMessage> ChatMessageRemoved;

        public Account Account { get; }
        public string Username { get; }
        public string Domain { get; }
        public Contact Contact { get; set; }
        public int LastMsgOffset { get; set; }
        public int ScrollPosition { get; set; }
        public bool IsSelected { get; set; }
        public bool IsRemoteComposing { get; set; }
        public string RemoteComposingInfo { get; set; }
        public int UnreadMsgCount { get; set; }
        public string LastMessage { get; set; }
        public MessageDirection LastMessageDirection { get; set; }
        public DateTime LastActivity { get; set; }

        public IEnumerable<ChatMessage> Messages
        {
            // Returns a copy, so a caller can enumerate while other threads add or remove
            // messages.
            get { lock (_messages) return _messages.ToList(); }
        }

        public void AddMessage(ChatMessage message)
        {
            lock (_messages)
            {
                // Inserts after the last message whose time is not later, so equal times keep
                // their arrival order: with 9:00, 9:05 and 9:10 stored, a new 9:05 lands at index
                // 2, and an empty list gives index 0.
                int index = _messages.FindLastIndex(m => m.Time <= message.Time) + 1;
                _messages.Insert(index, message);
            }
            // Separators and older messages paged in later leave the preview alone; LastActivity
            // starts at DateTime.MinValue, so the first real message counts.
            if (!message.IsSeparator && message.Time >= LastActivity)
            {
                LastMessage = message.Text;
                LastMessageDirection = message.Direction;
                LastActivity = message.Time;
            }
            ChatMessageAdded?.Invoke(this, message);
        }

        public void RemoveMessage(ChatMessage message)
        {
            bool removed;
            lock (_messages)
            {
                removed = _messages.Remove(message);
            }
            // Removing a message that is not in the list raises no event.
            if (removed)
                ChatMessageRemoved?.Invoke(this, message);
        }
    }
}
