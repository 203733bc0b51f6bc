/*
 * Selects which codec family, audio or video, a codec operation addresses.
 */
namespace com.daldator.eqall.core.Enums
{
    public enum CodecType
    {
        Audio,
        Video
    }
}
