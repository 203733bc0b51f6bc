namespace com.daldator.eqall.core.Model.Configuration
{
    /// <summary>
    /// Sections of the configuration. The settings pages write general, audio, video and UI
    /// settings under their own names that the rest of the program reads from Main, so those
    /// names are the same section as Main.
    /// </summary>
    public enum ConfSection
    {
        Main,
        SECTION_TROUBLESHOOTING,
        GENERAL = Main,
        AUDIO = Main,
        DEFAULT_VIDEO = Main,
        UI_STATE = Main
    }
}
