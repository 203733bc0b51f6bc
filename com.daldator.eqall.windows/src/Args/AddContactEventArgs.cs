/*
 * Holds the settable first name, last name and remote value for a contact to add.
 */
using System;

namespace com.daldator.eqall.windows.Args
{
    public class AddContactEventArgs : EventArgs
    {
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Remote { get; set; }
    }
}
