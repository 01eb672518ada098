using System;
using System.Collections.Generic;
using AlertLogs;

namespace c
{
    /// <summary>
    /// One sample set: the latency of every hop of a route from one trace pass.
    /// </summary>
    public class SampleRecord
    {
        private readonly bool isStartTrace;
        private readonly DateTime dateTime;
        private readonly TimeSpan traceInterval;
        private readonly RouteRecord route;
        private readonly IDictionary<int, float> latencies = new SortedDictionary<int, float>();
        private long objectID;
        private bool isSynced;

        public SampleRecord(bool isStartTrace, DateTime dateTime, TimeSpan traceInterval, RouteRecord route)
        {
            this.isStartTrace = isStartTrace;
            this.dateTime = dateTime;
            this.traceInterval = traceInterval;
            this.route = route;
        }

        /// <summary>
        /// The latency of a host of the route, or FloatChecks.NoReading when the host has no reading here.
        /// </summary>
        public float GetLatency(Category host)
        {
            foreach (KeyValuePair<int, Category> hop in this.route.GetHops())
            {
                if (hop.Value == host && this.latencies.TryGetValue(hop.Key, out float latency)) return latency;
            }
            return FloatChecks.NoReading;
        }

        public void SetSynced(bool value) { this.isSynced = value; }

        public void SetObjectID(long value) { this.objectID = value; }

        public long GetObjectID() { return this.objectID; }

        public DateTime GetDateTime() { return this.dateTime; }

        public bool IsStartTrace() { return this.isStartTrace; }

        public IDictionary<int, float> GetLatencies() { return this.latencies; }

        public RouteRecord GetRoute() { return this.route; }

        public TimeSpan GetTraceInterval() { return this.traceInterval; }
    }
}
