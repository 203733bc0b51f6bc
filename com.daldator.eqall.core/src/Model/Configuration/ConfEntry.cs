namespace com.daldator.eqall.core.Model.Configuration
{
    /// <summary>
    /// Entries of the configuration. The names that the settings pages use for a setting the
    /// rest of the program stores under another name are the same entry as that name.
    /// </summary>
    public enum ConfEntry
    {
        ConfigFile,
        DefaultAccount,
        LoadOutlookContacts,
        RTCPMode,
        Camera,
        CaptureDevice,
        SpeakerDevice,
        RingerDevice,
        MediaDevice,
        MicrophoneGain,
        SpeakerVolume,
        DEFAULT_RTCP_FEEDBACK_DIRTY,
        TROUBLESHOOTING_LOG_LEVEL,
        SELECTED_MICROPHONE_DEVICE = CaptureDevice,
        SELECTED_SPEAKER_DEVICE = SpeakerDevice,
        SELECTED_RINGER_DEVICE = RingerDevice,
        SELECTED_MEDIA_DEVICE = MediaDevice,
        MICG_PCT = MicrophoneGain,
        VOLUME_PCT = SpeakerVolume,
        PREF_VID_DEVICE = Camera,
        DEFAULT_RTCP_FEEDBACK_VALUE = RTCPMode
    }
}
