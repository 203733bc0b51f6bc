/*
 * Kinds of change passed with an account to the UnifiedSettings_AccountChange delegate, covering
 * logout, clearing settings, registration, video, security, network and mute menus.
 */
namespace com.daldator.eqall.windows.Enums
{
    public enum MenuSettingsUpdateType
    {
        Logout,
        ClearSettings,
        RegistrationChanged,
        VideoPolicyChanged,
        SecureModeChanged,
        NetworkSettingsChanged,
        ShowSelfViewChanged,
        ShowSelfViewMenu,
        MuteMicrophoneMenu,
        MuteSpeakerMenu
    }
}
