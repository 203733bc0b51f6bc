/*
 * Names the Chat whose far end is typing; it has the same one-property shape as the other
 * conversation arguments.
 */
using System;
using com.daldator.eqall.core.Model;

namespace com.daldator.eqall.core.Events
{
    public class RemoteComposingEventArgs : EventArgs
    {
        public RemoteComposingEventArgs()
        {
        }

        public RemoteComposingEventArgs(Chat conversation)
        {
            Conversation = conversation;
        }

        public Chat Conversation { get; set; }
    }
}
