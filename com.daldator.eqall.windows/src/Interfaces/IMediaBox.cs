/*
 * Internal contract exposing only whether a media box is currently activated.
 */
namespace com.daldator.eqall.windows.Interfaces
{
    internal interface IMediaBox
    {
        bool IsActivated { get; }
    }
}
