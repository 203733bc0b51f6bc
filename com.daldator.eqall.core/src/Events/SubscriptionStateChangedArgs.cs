/*
 * Pairs an engine subscription Event with its new state and the user name it concerns.
 */
using System;
using com.daldator.eqall.core.linphone;

namespace com.daldator.eqall.core.Events
{
    public class SubscriptionStateChangedArgs : EventArgs
    {
        public Event EventOrigin { get; set; }
        public SubscriptionState State { get; set; }
        public string Username { get; set; }
    }
}
