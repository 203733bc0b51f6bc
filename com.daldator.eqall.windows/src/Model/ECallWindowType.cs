/*
 * Kinds of call-related windows or views: call, remote video, main, MPK and call info.
 */
namespace com.daldator.eqall.windows.Model
{
    public enum ECallWindowType
    {
        CALL_VIEW,
        REMOTE_VIDEO_VIEW,
        MAIN_VIEW,
        MPK_VIEW,
        CALL_INFO_VIEW
    }
}
