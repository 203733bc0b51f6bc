using com.daldator.eqall.core.Enums;
using com.daldator.eqall.core.Events;
using com.daldator.eqall.core.Model;
using System;
using System.Collections.Generic;

namespace com.daldator.eqall.core.Interfaces
{
    public interface IHistoryService : IECallservice
    {
        /// <summary>
        /// Raised with the record as sender for Add and Delete, and with a null sender for Bulk.
        /// </summary>
        event EventHandler<CDREventArgs> OnCallHistoryEvent;

        IEnumerable<CallDetailRecord> AllCallsEvents { get; }

        void ClearCallsItems(Account account, CDRState state);

        void DeleteCallLog(string callGuid);
    }
}
