/*
 * Describes an outgoing call: the dial string and the video flag, which defaults to off, are
 * fixed, while blind transfer can be set afterwards.
 */
using System;

namespace com.daldator.eqall.windows.Args
{

    public class MakeCallEventArgs : EventArgs
    {
        public string DialString { get; }
        public bool IsVideoOn { get; }

        public bool DoBlindTransfer { get; set; }

        public MakeCallEventArgs(string dialString, bool isVideoOn = false)
        {
            DialString = dialString;
            IsVideoOn = isVideoOn;          
        }
    }
}
