namespace com.daldator.eqall.core.Model
{
    /// <summary>
    /// Identity of a contact. Two ids are equal when their ID text is equal.
    /// </summary>
    public class ContactID
    {
        public ContactID(string id)
        {
            ID = id;
        }

        public string ID { get; set; }

        public override bool Equals(object obj)
        {
            ContactID other = obj as ContactID;
            return other != null && string.Equals(ID, other.ID);
        }

        public override int GetHashCode()
        {
            return ID?.GetHashCode() ?? 0;
        }
    }
}
