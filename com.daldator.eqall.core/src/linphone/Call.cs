/*
 * Wraps engine call and conference objects, and most values are read from the engine object on
 * each access. A call's CallLog is built once from the engine's call id, which is also the call's
 * text form.
 */
namespace com.daldator.eqall.core.linphone
{
    /// <summary>A call as the engine holds it.</summary>
    public class Call : LinphoneObject
    {
        internal readonly SipEngine.Call Native;

        internal Call(SipEngine.Call native) : base(native.Handle)
        {
            Native = native;
            CallLog = new CallLog(native.CallId);
        }

        public CallLog CallLog { get; }
        /// <summary>
        /// Any direction other than Outgoing counts as Incoming.
        /// </summary>
        public CallDir Dir => Native.Direction == SipEngine.CallDirection.Outgoing ? CallDir.Outgoing : CallDir.Incoming;
        /// <summary>
        /// Each read creates a new CallParams holding the values as they were at that moment.
        /// </summary>
        public CallParams CurrentParams => new CallParams(Native.CurrentParams);
        /// <summary>The conference this call is in, null when none.</summary>
        public Conference Conference { get; internal set; }

        public bool AskedToAutoanswer()
        {
            return Native.AutoAnswerRequested;
        }

        public override string ToString()
        {
            return CallLog.CallId;
        }
    }

    public class CallLog
    {
        internal CallLog(string callId)
        {
            CallId = callId;
        }

        public string CallId { get; }
    }

    public class CallParams
    {
        internal CallParams(SipEngine.CallParams native)
        {
            VideoEnabled = native.VideoEnabled;
            // The conversion goes by number, so it holds only while both enums list the
            // encryptions in the same order.
            MediaEncryption = (MediaEncryption)(int)native.MediaEncryption;
        }

        public bool VideoEnabled { get; }
        public MediaEncryption MediaEncryption { get; }
    }

    public class Conference : LinphoneObject
    {
        internal Conference(SipEngine.Conference native) : base(native.Handle)
        {
        }
    }
}
