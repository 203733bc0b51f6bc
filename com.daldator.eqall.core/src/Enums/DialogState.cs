namespace com.daldator.eqall.core.Enums
{
    /// <summary>
    /// State of a monitored dialog (RFC 4235 dialog-info). NotOccupied means no dialog at all.
    /// </summary>
    public enum DialogState
    {
        NotOccupied,
        Trying,
        Proceeding,
        Early,
        Confirmed,
        Terminated
    }
}
