using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Xml.Serialization;
using com.daldator.eqall.core.Enums;
using com.daldator.eqall.core.linphone;

namespace com.daldator.eqall.core.Model
{
    /// <summary>
    /// One message of a chat, or a date separator that stands for the messages of one day.
    /// An attachment keeps its file in FilePath.
    /// </summary>
    public class ChatMessage : INotifyPropertyChanged
    {
        private ChatMessageState _state;

        public ChatMessage()
        {
            DailyMessages = new List<ChatMessage>();
        }

        public event PropertyChangedEventHandler PropertyChanged;

        [XmlIgnore]
        public Chat Chat { get; set; }
        public string StorageId { get; set; }
        public string Text { get; set; }
        public string FilePath { get; set; }
        public MessageDirection Direction { get; set; }
        public MessageContentType ContentType { get; set; }
        public DateTime Time { get; set; }

        [XmlIgnore]
        public bool IsSeparator { get; set; }

        /// <summary>
        /// For a separator, the messages of its day.
        /// </summary>
        [XmlIgnore]
        public List<ChatMessage> DailyMessages { get; set; }

        public ChatMessageState State
        {
            get { return _state; }
            set { _state = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("State")); }
        }

        /// <summary>
        /// Only sent messages show their delivery state.
        /// </summary>
        public bool ShowStatusIcon
        {
            get { return !IsSeparator && Direction == MessageDirection.Outgoing; }
        }

        /// <summary>
        /// True when the text (for a separator: the text of any message of its day) contains
        /// the lower-case criteria.
        /// </summary>
        public bool FilterDailyMessage(string lowerCriteria)
        {
            if (IsSeparator)
                return DailyMessages.Any(m => m.FilterDailyMessage(lowerCriteria));
            return (Text ?? string.Empty).ToLower().Contains(lowerCriteria ?? string.Empty);
        }
    }
}
