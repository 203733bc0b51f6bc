/*
 * Ties an engine Event to an account id and a tuple id for the notification events that use it.
 */
using System;
using com.daldator.eqall.core.linphone;

namespace com.daldator.eqall.core.Events
{
    public class EventNotificationArgs : EventArgs
    {
        public Event EventOrigin { get; set; }
        public string AccountId { get; set; }
        public string TupleId { get; set; }
    }
}
