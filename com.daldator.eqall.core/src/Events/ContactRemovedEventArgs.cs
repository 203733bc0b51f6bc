/*
 * Carries the identifier of a removed contact. The parameterless constructor leaves it null so
 * that an initializer can fill it.
 */
using System;
using com.daldator.eqall.core.Model;

namespace com.daldator.eqall.core.Events
{
    public class ContactRemovedEventArgs : EventArgs
    {
        public ContactRemovedEventArgs()
        {
        }

        public ContactRemovedEventArgs(ContactID id)
        {
            contactId = id;
        }

        public ContactID contactId { get; set; }
    }
}
