using com.daldator.eqall.core.Enums;
using com.daldator.eqall.core.Events;
using com.daldator.eqall.core.Model;
using System;
using System.Collections.Generic;

namespace com.daldator.eqall.core.Interfaces
{
    public interface IChatService : IECallservice
    {
        /// <summary>A conversation was created (by the user or by an incoming message).</summary>
        event EventHandler<ConversationEventArgs> ConversationStarted;

        /// <summary>A conversation was deleted.</summary>
        event EventHandler<ConversationEventArgs> ConversationClosed;

        /// <summary>A message arrived from the far end; sender is the Chat.</summary>
        event EventHandler<ChatMessage> NewMessageReceived;

        event EventHandler<ConversationUpdatedEventArgs> ConversationUpdated;
        event EventHandler<RemoteComposingEventArgs> RemoteIsComposing;
        event EventHandler<ConversationEventArgs> ConversationUnReadStateChanged;

        int MessageHistoryRange { get; }

        /// <summary>The conversations of one line, newest activity first.</summary>
        IEnumerable<Chat> GetConversations(Account account);

        Chat FindOrCreateChat(Account account, string domain, string username);

        void ActivateChat(Chat chat);

        void MarkChatAsRead(Chat chat);

        void LoadMoreMessages(Chat chat, int count, bool all);

        void ComposeAndSendMessage(Chat chat, string text, string remote, int port);

        void SendAttachment(Chat chat, string filePath, MessageContentType type);

        void ResendChatMessage(ChatMessage message);

        void DeleteChatMessage(Chat chat, string storageId);

        void DeleteChatMessage(Chat chat, ChatMessage message);

        void DeleteChat(Chat chat);

        void SendRemoteComposing(Chat chat);
    }
}
