namespace com.daldator.eqall.core.Enums
{
    /// <summary>
    /// Outcome of a call record. All is only a filter value. MISSED and FAILED are the same
    /// states as Unanswered and Failed under another spelling.
    /// </summary>
    public enum CDRState
    {
        All,
        Attempted,
        Answered,
        Unanswered,
        Failed,
        MISSED = Unanswered,
        FAILED = Failed
    }
}
