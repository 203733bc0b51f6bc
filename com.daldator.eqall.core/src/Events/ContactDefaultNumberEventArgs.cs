/*
 * Pairs a contact key with the phone number now set as its default. The empty constructor leaves
 * both null so that an initializer can fill them.
 */
using System;

namespace com.daldator.eqall.core.Events
{
    public class ContactDefaultNumberEventArgs : EventArgs
    {
        public ContactDefaultNumberEventArgs()
        {
        }

        public ContactDefaultNumberEventArgs(string contactId, string phone)
        {
            ContactID = contactId;
            Phone = phone;
        }

        public string ContactID { get; set; }
        public string Phone { get; set; }
    }
}
