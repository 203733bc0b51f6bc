/*
 * Pairs an engine publish Event with the publish state it has reached.
 */
using System;
using com.daldator.eqall.core.linphone;

namespace com.daldator.eqall.core.Events
{
    public class PublishStateChangedArgs : EventArgs
    {
        public Event EventOrigin { get; set; }
        public PublishState State { get; set; }
    }
}
