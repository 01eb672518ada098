using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Configuration;
using Seldevel.Alerts;
using Seldevel.Controller;

namespace AlertLogs
{
    /// <summary>
    /// Builds a read-only view of the alert log where each entry carries the display name of the
    /// target it concerns.
    /// </summary>
    public class AlertLogSnapshot : AlertLogBase
    {
        public IEnumerable<AlertLogEntryModel> Entries => this.entries;
        private readonly IList<AlertLogEntryModel> entries = new List<AlertLogEntryModel>();

        private AlertLogSnapshot()
        {
        }

        /// <summary>
        /// Target lookups are cached per session ID, so each session costs the ping server calls
        /// only once even when many log entries share it.
        /// </summary>
        public static async Task<AlertLogSnapshot> CreateAsync(IAlertSystem alertSystem, IPingServer pingServer)
        {
            AlertLogSnapshot snapshot = new AlertLogSnapshot();
            IEnumerable<AlertLogEntry> logEntries = await alertSystem.GetAlertLogEntriesAsync();
            Dictionary<string, ICollector> dictionary = new Dictionary<string, ICollector>();
            foreach (AlertLogEntry alertLogEntry in logEntries)
            {
                ICollector collector;
                if (dictionary.ContainsKey(alertLogEntry.SessionID))
                {
                    collector = dictionary[alertLogEntry.SessionID];
                }
                else
                {
                    string str = await pingServer.GetCollectorIDBySessionIDAsync(alertLogEntry.SessionID);
                    collector = await pingServer.GetCollectorByIDAsync(str);
                    // A null collector means the session is not loaded; loading it yields a
                    // collector ID to retry the lookup once.
                    if (collector == null)
                    {
                        str = await pingServer.LoadSessionAsync(alertLogEntry.SessionID);
                        collector = await pingServer.GetCollectorByIDAsync(str);
                    }

                    // A null collector is cached too, so a session that still cannot be resolved
                    // is not retried for later entries.
                    dictionary.Add(alertLogEntry.SessionID, collector);
                }

                AlertLogEntry alertData = alertLogEntry;
                string str1;
                if (collector == null)
                {
                    str1 = null;
                }
                else
                {
                    var targetHost = collector.TargetHost;
                    str1 = targetHost != null ? targetHost.FullDisplayName : null;
                }

                // When there is no collector or no target host, a fallback name is used so every
                // entry has a non-null display name.
                if (str1 == null)
                {
                    str1 = baa.ErrorMessages.PL();
                }

                AlertLogEntryModel alertLogEntryModel = new AlertLogEntryModel(alertData, str1);
                snapshot.entries.Add(alertLogEntryModel);
            }

            return snapshot;
        }
    }
}
