namespace Seldevel.Alerts
{
    /// <summary>
    /// An alert log entry with the display name of its target.
    /// </summary>
    public class AlertLogEntryModel
    {
        public AlertLogEntryModel(AlertLogEntry entry, string targetDisplayName)
        {
            this.Entry = entry;
            this.TargetDisplayName = targetDisplayName;
        }

        public AlertLogEntry Entry { get; }

        public string TargetDisplayName { get; }
    }
}
