/*
 * Call event for ending a call: it fixes the command to linphoneCommandDeclined and adds a
 * read-only message.
 */
using com.daldator.eqall.core.Enums;
using com.daldator.eqall.core.linphone;
namespace com.daldator.eqall.windows.Args
{
    public class TerminateCallEventArgs : CallEventArgs
    {
        public string Message { get; }

        public TerminateCallEventArgs(Call call, string message)
            : base (call, LinphoneCommandType.linphoneCommandDeclined)
        {
            Message = message;
        }
    }
}
