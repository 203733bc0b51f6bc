namespace com.daldator.eqall.core.Utilities
{
    /// <summary>
    /// Why a provisioning or phone book request failed. LineNotFoundException means the server
    /// does not know the line any more.
    /// </summary>
    public enum ExceptionType
    {
        None,
        InvalidData,
        FetchFailed,
        NoPrimaryLine,
        LineNotFoundException
    }
}
