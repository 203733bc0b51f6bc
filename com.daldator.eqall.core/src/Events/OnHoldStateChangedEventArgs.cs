/*
 * Names the engine call whose hold state changed and whether that call is now held.
 */
using System;
using com.daldator.eqall.core.linphone;

namespace com.daldator.eqall.core.Events
{
    public class OnHoldStateChangedEventArgs : EventArgs
    {
        public Call HoldCall { get; set; }
        public bool IsCallHeld { get; set; }
    }
}
