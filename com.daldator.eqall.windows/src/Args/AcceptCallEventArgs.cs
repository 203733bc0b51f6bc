/*
 * Carries a call being accepted, fixes its command to linphoneCommandAccepted and records whether
 * the answer should include video.
 */
using com.daldator.eqall.core.Enums;
using com.daldator.eqall.core.linphone;

namespace com.daldator.eqall.windows.Args
{
    public class AcceptCallEventArgs : CallEventArgs
    {
        public AcceptCallEventArgs(Call call, bool isVideoOn)
            : base(call, LinphoneCommandType.linphoneCommandAccepted)
        {
            AcceptWithVideo = isVideoOn;
        }

        public bool AcceptWithVideo { get; }
    }
}
