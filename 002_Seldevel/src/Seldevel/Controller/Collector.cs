using System;
using System.Threading.Tasks;
using Seldevel.Alerts;
using Seldevel.Common;

namespace Seldevel.Controller
{
    /// <summary>
    /// The live trace of one session: its sample sets, routes and status.
    /// </summary>
    public class Collector
    {
        private readonly string id;
        private readonly TimeSpan traceInterval;
        private readonly CollectorData data = new CollectorData();
        private readonly CollectorOptions options = new CollectorOptions();
        private readonly CollectorTimeline timeline;
        private CollectorStatus status = CollectorStatus.Running;
        private DateTime earliestScanned = DateTime.MaxValue;

        internal Collector(string id, long? sessionID, TimeSpan traceInterval, AlertSystem alertSystem)
        {
            this.id = id;
            this.SessionID = sessionID;
            this.traceInterval = traceInterval;
            this.AlertSystem = alertSystem;
            this.timeline = new CollectorTimeline(this);
        }

        internal AlertSystem AlertSystem { get; }

        public long? SessionID { get; }

        public CollectorStatus Status => this.status;

        public CollectorStatus K() { return this.Status; }

        public string C() { return this.id; }

        public CollectorData L() { return this.data; }

        public CollectorOptions f() { return this.options; }

        public CollectorTimeline G() { return this.timeline; }

        /// <summary>
        /// The trace interval.
        /// </summary>
        public TimeSpan N() { return this.traceInterval; }

        public Task<IDateTimeRange> GetDataTemporalsAsync()
        {
            return Task.FromResult<IDateTimeRange>(this.timeline);
        }

        /// <summary>
        /// The series holds every sample set of the session in memory, so every range is loaded.
        /// </summary>
        public Task EnsureSampleRangeLoadedAsync(DateTime from, DateTime to, int sampleCount, int maxCount)
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// Told the earliest sample time a condition's scan reached.
        /// </summary>
        public void b(DateTime earliest)
        {
            if (earliest < this.earliestScanned) this.earliestScanned = earliest;
        }
    }
}
