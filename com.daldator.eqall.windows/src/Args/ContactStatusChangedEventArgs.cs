/*
 * Immutable pair of a phone number and its online status text, both set only through the
 * constructor.
 */
using System;

namespace com.daldator.eqall.windows.Args
{
    public class ContactStatusChangedEventArgs : EventArgs
    {
        public ContactStatusChangedEventArgs (string phoneNumber, string status)
        {
            PhoneNumber = phoneNumber;
            OnlineStatus = status;
        }

        public string PhoneNumber { get; }
        public string OnlineStatus { get; }
    }
}
