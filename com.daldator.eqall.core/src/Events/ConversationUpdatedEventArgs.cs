/*
 * Has the same shape as the other conversation arguments: one Chat, given to the constructor or
 * set later, naming the conversation that was updated.
 */
using System;
using com.daldator.eqall.core.Model;

namespace com.daldator.eqall.core.Events
{
    public class ConversationUpdatedEventArgs : EventArgs
    {
        public ConversationUpdatedEventArgs()
        {
        }

        public ConversationUpdatedEventArgs(Chat conversation)
        {
            Conversation = conversation;
        }

        public Chat Conversation { get; set; }
    }
}
