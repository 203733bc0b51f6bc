namespace com.daldator.eqall.core.Model
{
    /// <summary>
    /// One phone number of a contact.
    /// </summary>
    public class ContactNumber
    {
        public ContactNumber(string number, PhoneType kind)
        {
            Number = number;
            NumberKind = kind;
        }

        public string Number { get; set; }
        public PhoneType NumberKind { get; set; }
        public bool IsFavorite { get; set; }
    }
}
