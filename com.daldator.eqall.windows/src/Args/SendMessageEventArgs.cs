/*
 * Carries an outgoing message with its chat and content type; the message and content type are
 * read-only, while Chat can still be replaced after construction.
 */
using System;
using com.daldator.eqall.core.Enums;
using com.daldator.eqall.core.Model;

namespace com.daldator.eqall.windows.Args
{
    public class SendMessageEventArgs : EventArgs
    {
        public SendMessageEventArgs(Chat chat, string message,MessageContentType contentType)
        {
            Chat = chat;
            Message = message;
            ContentType = contentType;
        }

        public string Message { get; }
        
        public MessageContentType ContentType { get; }
        public Chat Chat { get; set; }
    }
}
