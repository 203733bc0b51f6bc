namespace com.daldator.eqall.windows.Interfaces
{
    /// <summary>
    /// Implemented by settings pages so that unsaved changes can be detected and committed.
    /// </summary>
    public interface ISettings
    {
        /// <summary>
        ///     Should be used to check if something in the content changed.
        /// </summary>
        bool IsChanged();
        /// <summary>
        ///     Should be used to save changed items in settings.
        /// </summary>
        /// <returns>True if saved successfully, false otherwise</returns>
        bool Save();
    }
}
