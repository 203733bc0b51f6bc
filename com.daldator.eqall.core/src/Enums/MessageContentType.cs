namespace com.daldator.eqall.core.Enums
{
    /// <summary>
    /// Text goes out as a chat message; the other kinds go out as an attachment.
    /// </summary>
    public enum MessageContentType
    {
        Text,
        Image,
        File
    }
}
