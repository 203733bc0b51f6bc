using System;
using com.daldator.eqall.core.Enums;

namespace com.daldator.eqall.core.Events
{
    public class CDREventArgs : EventArgs
    {
        public CDREventArgs()
        {
        }

        public CDREventArgs(HistoryEventTypes type, CDRState status)
        {
            historyEventType = type;
            Status = status;
        }

        public HistoryEventTypes historyEventType { get; set; }

        /// <summary>
        /// For Bulk: the state of the records that were cleared.
        /// </summary>
        public CDRState Status { get; set; }
    }
}
