using System;
using com.daldator.eqall.core.Enums;
using com.daldator.eqall.core.Model;

namespace com.daldator.eqall.windows.ViewModel
{
    /// <summary>
    /// One chat message as the bubbles and the new-message popup show it. A message read from a
    /// chat carries it in Message; a message typed by the user carries only the text, the chat and
    /// the content type until it is sent.
    /// </summary>
    public class ChatMessageViewModel : ViewModelBase
    {
        private string _messageText;
        private string _replyMessageText;

        public event EventHandler<ChatMessage> ResendMessageRequested;
        public event EventHandler DeleteMessageRequested;

        public Chat Chat { get; set; }

        public ChatMessage Message { get; set; }

        /// <summary>
        /// The typed text, else the text of Message; never null.
        /// </summary>
        public string MessageText
        {
            get { return _messageText ?? Message?.Text ?? string.Empty; }
            set { _messageText = value; OnPropertyChanged("MessageText"); }
        }

        public MessageContentType ContentType { get; set; }

        public ContactViewModel ContactModel { get; set; }

        public bool ShowStatusIcon { get; set; }

        public bool ReplyAllowed { get; set; }

        public string ReplyMessageText
        {
            get { return _replyMessageText; }
            set { _replyMessageText = value; OnPropertyChanged("ReplyMessageText"); }
        }

        /// <summary>
        /// The list sorts its bubbles by this time.
        /// </summary>
        public DateTime MessageTime
        {
            get { return Message?.Time ?? DateTime.MinValue; }
        }

        public ActionCommand ResendMessageCommand
        {
            get { return new ActionCommand(o => ResendMessageRequested?.Invoke(this, Message), o => Message != null); }
        }

        public ActionCommand DeleteMessageCommand
        {
            get { return new ActionCommand(o => DeleteMessageRequested?.Invoke(this, EventArgs.Empty), o => Message != null); }
        }
    }
}
