/*
 * Kind of change to the call history that a history event reports.
 */
namespace com.daldator.eqall.core.Enums
{
    public enum HistoryEventTypes
    {
        Add,
        Changed,
        Bulk,
        Delete
    }
}
