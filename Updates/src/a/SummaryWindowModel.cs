/*
 * Extends the trace model for a summary window. LoadAsync walks the summary's session IDs in
 * order, which requires the summary to be a Summary because it casts. For each session it finds
 * the collector on the server, loading the session when none is found, and keeps every collector
 * it gets. It then attaches the first one and only after that sets IsLoaded. MatchesTarget
 * searches those collectors with the inherited Matches test and, on a hit, replaces the caller's
 * collector through the ref parameter.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Seldevel.Controller;

namespace a
{
    /// <summary>
    /// What a summary window shows: the collectors of its summary's sessions.
    /// </summary>
    public class SummaryWindowModel : TraceWindowModel
    {
        private readonly ISummary summary;
        private readonly List<ICollector> collectors = new List<ICollector>();

        internal SummaryWindowModel(ISummary summary)
        {
            this.summary = summary;
        }

        public bool IsLoaded { get; private set; }

        public string GetSummaryId()
        {
            return this.summary.GetUniqueID();
        }

        /// <summary>
        /// Finds each session's collector, loading the session when no collector holds it.
        /// </summary>
        internal async Task LoadAsync(IPingServer server)
        {
            foreach (string sessionID in ((Summary)this.summary).SessionIDs)
            {
                // The ?? operator awaits LoadSessionAsync only when the lookup gives null; if both
                // give null, that session is skipped.
                string collectorID = await server.GetCollectorIDBySessionIDAsync(sessionID) ?? await server.LoadSessionAsync(sessionID);
                ICollector collector = collectorID == null ? null : await server.GetCollectorByIDAsync(collectorID);
                if (collector != null) this.collectors.Add(collector);
            }
            if (this.collectors.Count > 0) this.Attach(this.collectors[0]);
            this.IsLoaded = true;
        }

        public override bool MatchesTarget(string address, ref ICollector collector)
        {
            ICollector found = collector;
            ICollector match = this.collectors.FirstOrDefault(candidate => Matches(candidate, address, found));
            if (match == null) return false;
            collector = match;
            return true;
        }
    }
}
