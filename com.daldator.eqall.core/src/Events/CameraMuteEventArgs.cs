/*
 * Names the engine call whose camera mute changed, and whether it is now muted.
 */
using System;
using com.daldator.eqall.core.linphone;

namespace com.daldator.eqall.core.Events
{
    public class CameraMuteEventArgs : EventArgs
    {
        public Call LcCall { get; set; }
        public bool IsMuted { get; set; }
    }
}
