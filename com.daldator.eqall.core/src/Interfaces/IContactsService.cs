using com.daldator.eqall.core.Enums;
using com.daldator.eqall.core.Events;
using com.daldator.eqall.core.Model;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace com.daldator.eqall.core.Interfaces
{
    public interface IContactsService : IECallservice
    {
        event EventHandler<ContactEventArgs> ContactAdded;
        event EventHandler<ContactEventArgs> ContactChanged;
        event EventHandler<ContactRemovedEventArgs> ContactRemoved;
        event EventHandler LinphoneContactsLoadCompleted;
        event EventHandler OutlookContactsLoadCompleted;
        event EventHandler<ContactFavoriteEventArgs> FavoriteOptionUpdated;
        event EventHandler<ContactDefaultNumberEventArgs> DefaultNumbersOptionUpdated;

        /// <summary>
        /// Personal contacts. The same instance is always returned; lock it while enumerating.
        /// </summary>
        ObservableCollection<Contact> Contacts { get; }

        ObservableCollection<Contact> OutlookContacts { get; }

        /// <summary>
        /// Marks the stored favourite numbers on the given contacts. With phonebook true,
        /// FavoriteOptionUpdated is raised for the stored favourites of phone book entries (keys
        /// of no personal or Outlook contact).
        /// </summary>
        void LoadFavoriteOptions(IEnumerable<Contact> contacts, bool phonebook);

        void LoadDefaultNumberOptions(IEnumerable<Contact> contacts, bool phonebook);

        /// <summary>
        /// Stores a number as favourite (or not) for the contact key (personal contact
        /// LinphoneRefKey, Outlook ID, or phonebook FirstName+LastName) and raises
        /// FavoriteOptionUpdated.
        /// </summary>
        void UpdateFavoriteOption(string contactId, string phone, bool isFavorite);

        /// <summary>
        /// Stores the default number for the contact key and raises DefaultNumbersOptionUpdated.
        /// </summary>
        void UpdateDefaultNumberOption(string contactId, string phone);

        void LoadOutlookContacts(bool load);

        void RemoveContacts(ContactType type);

        Contact FindContact(ContactID id);

        Contact FindPersonalContact(string remote);

        void AddLinphoneContact(string displayName, string username, string domain);

        void EditLinphoneContact(Contact contact, string displayName, string username, string domain);

        void DeleteLinphoneContact(Contact contact);

        void ImportVCards(string fileName);
    }
}
