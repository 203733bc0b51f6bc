using System;
using com.daldator.eqall.core.Model;

namespace com.daldator.eqall.core.Events
{
    public class ContactEventArgs : EventArgs
    {
        public ContactEventArgs()
        {
        }

        public ContactEventArgs(ContactID contact, bool persistent)
        {
            Contact = contact;
            Persistent = persistent;
        }

        public ContactID Contact { get; set; }

        /// <summary>
        /// True when the contact is stored, false when it lives only in memory.
        /// </summary>
        public bool Persistent { get; set; }
    }
}
