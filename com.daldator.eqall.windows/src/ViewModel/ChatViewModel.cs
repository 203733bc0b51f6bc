/*
 * Presents one chat in a chat list. It wraps a Chat and its ContactViewModel, builds a one-line
 * summary of the last message, and passes start and delete requests to whoever subscribed through
 * the Add/Remove methods. Setters and RefreshNotifications raise change notifications so that
 * bindings read the summary again. Equality and hashing rest on the wrapped Chat and the Account,
 * so two view models over the same chat and account count as equal.
 */
using System;
using com.daldator.eqall.core.Model;
using log4net;
using com.daldator.eqall.core.Enums;
using com.daldator.eqall.windows.Args;
using com.daldator.eqall.windows.Events;
using com.daldator.eqall.windows.Model;
using System.Windows;

namespace com.daldator.eqall.windows.ViewModel
{
    public class ChatViewModel : ViewModelBase, IEquatable<ChatViewModel>
    {
        public ContactViewModel ContactModel
        {
            get { return _contactModel; }
            set
            {
                _contactModel = value;
                OnPropertyChanged("ContactModel");
            }
        }
        public Chat Chat
        {
            get { return _chat; }
            set { _chat = value; OnPropertyChanged("Chat"); }
        }

        private static readonly ILog LOG = LogManager.GetLogger(typeof(ChatViewModel));

        private bool _isComposing;
        private ContactViewModel _contactModel;
        private Chat _chat;

        public event EventHandler<StartChatEventArgs> StartChatRequest;
        public event EventHandler<ChatViewModel> DeleteChatRequest;

        public void AddStartChatMethod(EventHandler<StartChatEventArgs> handler)
        {
            StartChatRequest += handler;
        }

        public void RemoveStartChatMethod(EventHandler<StartChatEventArgs> handler)
        {
            StartChatRequest -= handler;
        }
        public void AddDeleteChatMethod(EventHandler<ChatViewModel> handler)
        {
            DeleteChatRequest += handler;
        }

        public void RemoveDeleteChatMethod(EventHandler<ChatViewModel> handler)
        {
            DeleteChatRequest -= handler;
        }

        public Account Account { get; set; }

        public bool IsComposing
        {
            get { return _isComposing; }
            set
            {
                _isComposing = value;
                OnPropertyChanged("IsComposing");
                // Also notifies ChatLastInfo, whose text is built on each read, so bound views
                // refresh the summary.
                OnPropertyChanged("ChatLastInfo");
            }
        }

        public string ChatLastInfo
        {
            get
            {
                // While the remote side is composing, the summary is empty. Otherwise an outbound
                // last message gets a prefix: an outbound "hi" reads "You: hi", and an inbound
                // "hi" stays "hi". Chat must be set before this is read.
                if (!Chat.IsRemoteComposing)
                {
                    return (Chat.LastMessageDirection == MessageDirection.OUTBOUND) ? "You: " + Chat.LastMessage : Chat.LastMessage;
                }
                return "";
            }
        }

        public void StartChat()
        {
            if (StartChatRequest != null)
            {
                // Requires Chat and Chat.Contact to be set. The receiver is the contact's
                // username, and the contact view model travels along with it. With no subscribers,
                // nothing is raised.
                StartChatRequest(this, new StartChatEventArgs() { Receiver = Chat.Contact.Username, ContactModel = ContactModel});
            }
        }

        public void DeleteChat(object sender)
        {
            if (DeleteChatRequest != null)
            {
                // The caller's sender is passed through as the event sender, and this view model
                // goes in the event-argument slot, so handlers get the chat to delete as their
                // second parameter.
                DeleteChatRequest(sender, this);
            }
        }

        public void RefreshNotifications()
        {
            OnPropertyChanged("ChatLastInfo");
            OnPropertyChanged("LastMessageTime");
        }

        public bool Equals(ChatViewModel other)
        {
            if (other == null)
            {
                return false;
            }

            if (ReferenceEquals(this, other))
            {
                return true;
            }

            // The static object.Equals accepts null on either side, so two view models with no
            // chat and no account are equal.
            return Equals(_chat, other._chat) && Equals(Account, other.Account);
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }

            if (ReferenceEquals(this, obj))
            {
                return true;
            }

            // Requires an exact type match, so an instance of a derived class never equals a plain
            // ChatViewModel here.
            if (obj.GetType() != GetType())
            {
                return false;
            }

            return Equals((ChatViewModel) obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // Mixes the same two fields that Equals compares, using 397 as the multiplier;
                // unchecked lets the product wrap instead of throwing. Because Chat and Account
                // are settable, changing them alters the hash of an instance already stored in a
                // hashed collection.
                return ((_chat != null ? _chat.GetHashCode() : 0) * 397) ^ (Account != null ? Account.GetHashCode() : 0);
            }
        }
    }
}
