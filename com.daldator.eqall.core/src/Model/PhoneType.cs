/*
 * Kinds of contact phone number; OTHER is the default value.
 */
namespace com.daldator.eqall.core.Model
{
    public enum PhoneType
    {
        OTHER,
        Business,
        Home,
        Mobile,
        OfficeFax,
        HomeFax
    }
}
