/*
 * Carries the engine Event and the unread message count it reported.
 */
using System;
using com.daldator.eqall.core.linphone;

namespace com.daldator.eqall.core.Events
{
    public class MWIEventArgs : EventArgs
    {
        public Event EventOrigin { get; set; }
        public int UnreadMessages { get; set; }
    }
}
