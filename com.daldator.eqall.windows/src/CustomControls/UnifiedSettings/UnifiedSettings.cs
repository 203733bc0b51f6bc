using com.daldator.eqall.core.Model;
using com.daldator.eqall.windows.Enums;

namespace com.daldator.eqall.windows.CustomControls.UnifiedSettings
{
    /// <summary>
    ///     An event handler for change of the selected settings content.
    /// </summary>
    public delegate void UnifiedSettings_ContentChanging(SettingsType contentType);

    /// <summary>
    /// Raised when an account change is made through the settings, with the kind of change.
    /// </summary>
    public delegate void UnifiedSettings_AccountChange(Account account, MenuSettingsUpdateType changeType);

    /// <summary>
    /// Asks for the given settings level to be shown or hidden.
    /// </summary>
    public delegate void UnifiedSettings_EnableSettings(UnifiedSettings_LevelToShow settingsType, bool show);
    

    /// <summary>
    ///     Defines values for automatically displayed settings.
    /// </summary>
    public enum UnifiedSettings_LevelToShow
    {
        /// <summary>
        /// Basic settings needed for basic using of app.
        /// </summary>
        Normal = 0,

        /// <summary>
        /// Basic and advanced settings.
        /// </summary>
        Advanced = 1,

        /// <summary>
        /// Debug settings.
        /// </summary>
        Debug = 2,

        /// <summary>
        /// Super user settings.
        /// </summary>
        Super = 3,
    }
}
