/*
 * Wraps the Chat that a conversation event is about. The Chat is either passed to the constructor
 * or set on Conversation afterwards.
 */
using System;
using com.daldator.eqall.core.Model;

namespace com.daldator.eqall.core.Events
{
    public class ConversationEventArgs : EventArgs
    {
        public ConversationEventArgs()
        {
        }

        public ConversationEventArgs(Chat conversation)
        {
            Conversation = conversation;
        }

        public Chat Conversation { get; set; }
    }
}
