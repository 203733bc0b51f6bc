/*
 * Contract for rows in a contact list: the display text and the view model are writable, while the
 * separator flag, favorite number, contact, phonebook entry and account are read-only.
 */
using com.daldator.eqall.core.Model;
using com.daldator.eqall.windows.ViewModel;

namespace com.daldator.eqall.windows.CustomControls.Contact
{
    public interface ContactListItem
    {
        string DisplayText { get; set; }
        bool IsSeparator { get; }
        string FavoriteNumber { get; }
        com.daldator.eqall.core.Model.Contact Contact { get; }
        PhonebookItem PhoneBookContact { get; }
        Account Account { get; }
        ContactViewModel Model { get; set; }
    }
}
