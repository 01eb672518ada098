/*
 * Holds the collector a trace window shows and passes session actions to it. Attach sets the one
 * field that target matching, the session ID, closing and starting all read; with nothing
 * attached, matching returns false, the ID is null and closing or starting does nothing.
 */
using System.Threading.Tasks;
using Seldevel.Controller;

namespace a
{
    /// <summary>
    /// What a trace window shows: its session's collector.
    /// </summary>
    public class TraceWindowModel
    {
        private ICollector collector;
        private long startTime = -1;

        internal void Attach(ICollector collector)
        {
            this.collector = collector;
        }

        internal ICollector GetCollector()
        {
            return this.collector;
        }

        /// <summary>
        /// True for the window's collector when its target has the address; once a collector is
        /// found, only that collector matches.
        /// </summary>
        public virtual bool MatchesTarget(string address, ref ICollector collector)
        {
            if (!Matches(this.collector, address, collector)) return false;
            // Writing back through ref means later calls that pass the same variable accept only
            // this collector.
            collector = this.collector;
            return true;
        }

        protected static bool Matches(ICollector candidate, string address, ICollector found)
        {
            if (candidate == null) return false;
            // Once a collector has been found, only that same instance matches. Before then, the
            // address is compared with the target host's IP text and then with the target string.
            return found != null ? candidate == found : candidate.TargetHost.IPAddress?.ToString() == address || ((Collector)candidate).GetTarget() == address;
        }

        public string GetSessionId()
        {
            // This is null when nothing is attached, and IsReusableTraceWindow reads that as a
            // window free for the next session.
            return (this.collector as Collector)?.GetID();
        }

        public async Task CloseSessionAsync(bool force)
        {
            if (this.collector is Collector session) await session.CloseAsync(force);
        }

        public Task StartTracingAsync()
        {
            (this.collector as Collector)?.Start();
            return Task.CompletedTask;
        }

        public void SetStartTime(long startTime)
        {
            this.startTime = startTime;
        }
    }
}
