using com.daldator.eqall.core.linphone;

namespace com.daldator.eqall.core.Model
{
    /// <summary>
    /// A call of the program: the engine call, the line it runs on, the far end and the last
    /// known state.
    /// </summary>
    public class Call
    {
        public Call(linphone.Call nativeCall, Account account, Address remote, bool isVideoCall)
        {
            NativeCall = nativeCall;
            Account = account;
            Remote = remote;
            IsVideoCall = isVideoCall;
            CallState = CallState.Initial;
        }

        public linphone.Call NativeCall { get; }
        public Account Account { get; }
        public Address Remote { get; }
        public CallState CallState { get; set; }
        public bool IsVideoCall { get; set; }

        /// <summary>
        /// Reason text and SIP status code of the last failure or end of the call.
        /// </summary>
        public string LinphoneMessage { get; set; }
        public int SipErrorCode { get; set; }
    }
}
