using System.Collections.Generic;

namespace com.daldator.eqall.core.Model
{
    /// <summary>
    /// A personal (SIP) or Outlook contact. Without a full name of its own, Fullname is built
    /// from the first and last name. The name shown falls back to the user name, then the ID.
    /// </summary>
    public class Contact : ContactID
    {
        private string _fullname;

        public Contact(ContactID id)
            : base(id?.ID)
        {
            PhoneNumbers = new List<ContactNumber>();
        }

        public string Firstname { get; set; }
        public string Lastname { get; set; }

        /// <summary>
        /// The SIP user ("user@domain") or number of the contact.
        /// </summary>
        public string Username { get; set; }
        public string Domain { get; set; }
        public bool IsPersonal { get; set; }
        public bool IsMsOutlookContact { get; set; }
        public string LinphoneRefKey { get; set; }
        public string Avatar { get; set; }
        public List<ContactNumber> PhoneNumbers { get; set; }

        public string Fullname
        {
            get { return _fullname ?? string.Join(" ", Firstname, Lastname).Trim(); }
            set { _fullname = value; }
        }

        public string ContactName_ForUI
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(Fullname))
                    return Fullname;
                return Username ?? ID ?? string.Empty;
            }
        }
    }
}
