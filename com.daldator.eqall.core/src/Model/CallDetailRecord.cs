using System;
using System.Xml.Serialization;
using com.daldator.eqall.core.Enums;

namespace com.daldator.eqall.core.Model
{
    /// <summary>
    /// One entry of the call history. Records are ordered by start time and are equal when
    /// they carry the same CallGuid. Duration is in seconds, -1 when the call never connected.
    /// </summary>
    public class CallDetailRecord : IComparable<CallDetailRecord>
    {
        public CallDetailRecord()
            : this(null, string.Empty, string.Empty)
        {
        }

        public CallDetailRecord(Account account, string username, string displayName)
        {
            Account = account;
            Username = username;
            DisplayName = displayName;
            CallGuid = Guid.NewGuid().ToString();
            StartTime = DateTime.Now;
            EndTime = StartTime;
            Duration = -1;
        }

        [XmlIgnore]
        public Account Account { get; set; }
        public string CallGuid { get; set; }
        public string Username { get; set; }
        public string DisplayName { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        public CDRState Status { get; set; }
        public int Duration { get; set; }

        public int CompareTo(CallDetailRecord other)
        {
            return other == null ? 1 : StartTime.CompareTo(other.StartTime);
        }

        public override bool Equals(object obj)
        {
            CallDetailRecord other = obj as CallDetailRecord;
            return other != null && string.Equals(CallGuid, other.CallGuid);
        }

        public override int GetHashCode()
        {
            return CallGuid?.GetHashCode() ?? 0;
        }
    }
}
