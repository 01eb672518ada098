using System;

namespace Seldevel.Alerts
{
    /// <summary>
    /// A condition that became engaged on a session's host.
    /// </summary>
    public class AlertLogEntry
    {
        public AlertLogEntry(string sessionID, AlertCondition condition, DateTime time)
        {
            this.SessionID = sessionID;
            this.Condition = condition;
            this.Time = time;
        }

        public string SessionID { get; }

        public AlertCondition Condition { get; }

        public DateTime Time { get; }
    }
}
