/*
 * Identifies the settings section named in the UnifiedSettings_ContentChanging delegate; the
 * listed order fixes each member's underlying value, starting with Main as zero.
 */
namespace com.daldator.eqall.windows.Enums
{
    /// <summary>
    /// Defines all settings section types.
    /// </summary>
    public enum SettingsType
    {
        Main,
        General,
        AudioDevices,
        VideoDevices,
        Account,        
        AccountsList,
        Troubleshouting,
        About,
        SWAgreement,
        PrivacyStatement,
        Summary,
        AccountGeneral,
        Audio,
        Video,
        Call,
        Network,
        Advanced
    }
}
