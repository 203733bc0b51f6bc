namespace com.daldator.eqall.core.Model
{
    /// <summary>
    /// Identity of a conversation: the line and the remote user. Two ids are equal when both
    /// parts are equal.
    /// </summary>
    public class ChatID
    {
        public ChatID(string accountId, string remoteUser)
        {
            AccountId = accountId;
            RemoteUser = remoteUser;
        }

        public string AccountId { get; }
        public string RemoteUser { get; }

        public override bool Equals(object obj)
        {
            ChatID other = obj as ChatID;
            return other != null && string.Equals(AccountId, other.AccountId) && string.Equals(RemoteUser, other.RemoteUser);
        }

        public override int GetHashCode()
        {
            return (AccountId ?? string.Empty).GetHashCode() ^ (RemoteUser ?? string.Empty).GetHashCode();
        }
    }
}
