/*
 * Destinations for navigation, including the active call view, message composing and adding a
 * contact.
 */
namespace com.daldator.eqall.windows.Enums
{
    public enum NavigationType
    {
        Recents,
        Contacts,
        Dialpad,
        Chat,
        Settings,
        Preferences,
        ActiveCallView,
        MessageComposing,
        AddContact
    }
}
