/*
 * Carries a presence update: the engine Event, the extension it concerns, and that extension's
 * online status as text.
 */
using System;
using com.daldator.eqall.core.linphone;

namespace com.daldator.eqall.core.Events
{
    public class PresenceEventArgs : EventArgs
    {
        public Event EventOrigin { get; set; }
        public string Extension { get; set; }
        public string OnlineStatus { get; set; }
    }
}
