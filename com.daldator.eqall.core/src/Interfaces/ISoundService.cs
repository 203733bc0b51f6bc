namespace com.daldator.eqall.core.Interfaces
{
    /// <summary>
    /// Ring tone, ring-back tone and the connection sounds, played on the engine's ringer and
    /// playback devices.
    /// </summary>
    public interface ISoundService : IECallservice
    {
        void PlayConnectionChanged(bool connected);
        void PlayRingTone();
        void StopRingTone();
        void PlayRingBackTone();
        void StopRingBackTone();
    }
}
