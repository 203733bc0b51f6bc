/*
 * Menu actions, with None as an explicit no-command value.
 */
namespace com.daldator.eqall.windows.Enums
{
    public enum MenuCommand
    {
        Account,
        Assistant,
        Settings,
        Recordings,
        About,
        Quit,
        None
    }
}
