/*
 * Builds a list of alert log entries, each paired with the display name of the host its session
 * targets. CreateAsync reads all entries from the alert system and resolves each session's
 * collector through the ping server only once per session ID, caching the result. If a collector
 * cannot be found, it loads the session and tries again. Entries whose host still cannot be
 * resolved get a fallback name from ErrorMessages.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Configuration;
using Seldevel.Alerts;
using Seldevel.Controller;

namespace AlertLogs
{
    public class AlertLogSnapshot : AlertLogBase
    {
        public IEnumerable<AlertLogEntryModel> Entries => this.entries;
        private readonly IList<AlertLogEntryModel> entries = new List<AlertLogEntryModel>();

        /// <summary>
        /// Private, so the only way to get an instance is CreateAsync, which fills the entries.
        /// </summary>
        private AlertLogSnapshot()
        {
        }

        public static async Task<AlertLogSnapshot> CreateAsync(IAlertSystem alertSystem, IPingServer pingServer)
        {
            AlertLogSnapshot snapshot = new AlertLogSnapshot();
            IEnumerable<AlertLogEntry> logEntries = await alertSystem.GetAlertLogEntriesAsync();
            // Caches collectors by SessionID. A null result is cached as well, so a session that
            // fails to resolve is looked up only once.
            Dictionary<string, ICollector> collectors = new Dictionary<string, ICollector>();
            foreach (AlertLogEntry alertLogEntry in logEntries)
            {
                ICollector collector;
                if (collectors.ContainsKey(alertLogEntry.SessionID))
                {
                    collector = collectors[alertLogEntry.SessionID];
                }
                else
                {
                    string collectorID = await pingServer.GetCollectorIDBySessionIDAsync(alertLogEntry.SessionID);
                    collector = await pingServer.GetCollectorByIDAsync(collectorID);
                    // No collector is known for the ID, so load the session, which yields a
                    // collector ID, and look that up.
                    if (collector == null)
                    {
                        collectorID = await pingServer.LoadSessionAsync(alertLogEntry.SessionID);
                        collector = await pingServer.GetCollectorByIDAsync(collectorID);
                    }

                    collectors.Add(alertLogEntry.SessionID, collector);
                }

                // Null-conditional access covers both a null collector and a collector without a
                // target host.
                string displayName = collector?.TargetHost?.FullDisplayName;

                if (displayName == null)
                {
                    displayName = baa.ErrorMessages.PL();
                }

                snapshot.entries.Add(new AlertLogEntryModel(alertLogEntry, displayName));
            }

            return snapshot;
        }
    }
}
