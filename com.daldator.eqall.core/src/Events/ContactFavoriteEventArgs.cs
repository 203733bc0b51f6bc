/*
 * Carries one favourite-number change for a contact key and phone number; the parameterless
 * constructor leaves ContactID and Phone null and IsFavorite false until they are set one by one.
 */
using System;

namespace com.daldator.eqall.core.Events
{
    public class ContactFavoriteEventArgs : EventArgs
    {
        public ContactFavoriteEventArgs()
        {
        }

        public ContactFavoriteEventArgs(string contactId, string phone, bool isFavorite)
        {
            ContactID = contactId;
            Phone = phone;
            IsFavorite = isFavorite;
        }

        /// <summary>
        /// Outlook contact ID, personal contact LinphoneRefKey or phone book FirstName+LastName.
        /// </summary>
        public string ContactID { get; set; }
        public string Phone { get; set; }
        public bool IsFavorite { get; set; }
    }
}
