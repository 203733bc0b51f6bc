/*
 * Base event data that pairs a call with a command, both fixed at construction; the accept and
 * terminate args pass their own command in.
 */
using com.daldator.eqall.core.Enums;
using com.daldator.eqall.core.linphone;
using System;

namespace com.daldator.eqall.windows.Args
{
    public class CallEventArgs : EventArgs
    {
        public Call ActiveCall { get; }
        public LinphoneCommandType Command { get; }

        public CallEventArgs(Call call, LinphoneCommandType cmd)
        {
            ActiveCall = call;
            Command = cmd;
        }
    }
}
