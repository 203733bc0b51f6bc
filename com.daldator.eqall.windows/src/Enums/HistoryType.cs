/*
 * Filter over call history: all entries, missed only, or recents.
 */
namespace com.daldator.eqall.windows.Enums
{
    public enum HistoryType
    {
        All,
        Missed,
        Recents
    }
}
