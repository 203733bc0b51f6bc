namespace com.daldator.eqall.core.Model
{
    /// <summary>
    /// State of a call as the program sees it. InProgress is an incoming call that rings.
    /// Initial and Idle mean no call; NewCallWait and LocalCall are states of the call window.
    /// PausedByRemote is the same state as OutgoingPaused.
    /// </summary>
    public enum CallState
    {
        Initial,
        Idle,
        IncomingReceived,
        InProgress,
        OutgoingInit,
        OutgoingProgress,
        OutgoingRinging,
        OutgoingEarlyMedia,
        OutgoingRemoteRinging,
        OutgoingUpdatedByRemote,
        OutgoingPaused,
        Connected,
        StreamsRunning,
        IncomingReferred,
        Pausing,
        Paused,
        Resuming,
        Updating,
        End,
        Declined,
        Referred,
        Error,
        NewCallWait,
        LocalCall,
        PausedByRemote = OutgoingPaused
    }
}
