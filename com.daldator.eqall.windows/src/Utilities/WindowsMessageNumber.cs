namespace com.daldator.eqall.windows.Utilities
{
    /// <summary>
    /// Win32 window message numbers handled by the main window's message hook.
    /// </summary>
    public enum WindowsMessageNumber
    {
        WM_POWERBROADCAST = 0x0218
    }

    /// <summary>
    /// wParam values of WM_POWERBROADCAST.
    /// </summary>
    public enum WindowMessageParameter
    {
        PBT_APMSUSPEND = 0x0004,
        PBT_APMRESUMECRITICAL = 0x0006,
        PBT_APMRESUMEAUTOMATIC = 0x0012
    }
}
