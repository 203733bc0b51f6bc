/*
 * Kinds of contact source, used for instance to pick which contacts to remove.
 */
namespace com.daldator.eqall.core.Enums
{
    public enum ContactType
    {
        Contact,
        OutLook,
        PhoneBook,
        Favorites,
        LOCAL_ACCOUNT
    }
}
