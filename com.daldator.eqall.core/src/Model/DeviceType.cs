/*
 * Kinds of audio and video devices a Device can have.
 */
namespace com.daldator.eqall.core.Model
{
    public enum DeviceType
    {
        SPEAKER,
        MICROPHONE,
        RINGER,
        MEDIA,
        CAMERA
    }
}
