/*
 * Belongs to one collector and reads that collector's data series. NewSampleSetAsync acts only
 * when a set for the given time is already in the series, and otherwise returns without doing
 * anything.
 */
using System;
using System.Threading.Tasks;
using Seldevel.Common;

namespace Seldevel.Controller
{
    /// <summary>
    /// Where a collector's data starts; told of each new sample set, it stores it, runs the alert
    /// conditions and tells the subscribed queues.
    /// </summary>
    public class CollectorTimeline : IDateTimeRange
    {
        private readonly Collector collector;
        private readonly DateTime created = DateTime.UtcNow;

        internal CollectorTimeline(Collector collector)
        {
            this.collector = collector;
        }

        public DateTime Start
        {
            get
            {
                c.SampleSeries series = this.collector.GetData().GetSeries();
                // The start falls back to the timeline's UTC creation time while the series is
                // empty.
                return series.Count > 0 ? series.GetValues()[0].GetDateTime() : this.created;
            }
        }

        public async Task NewSampleSetAsync(DateTime time)
        {
            c.SampleRecord record = null;
            // The record is found under the data lock, and the lock is released before the awaits
            // below, so saving and alerts do not hold it.
            using (await this.collector.GetData().LockAsync("NewSampleSet", time))
            {
                int index = this.collector.GetData().GetSeries().IndexOf(time);
                if (index >= 0) record = this.collector.GetData().GetSeries().GetValues()[index];
            }
            if (record == null) return;
            // Saving runs first, then alerts, then Notify, and an exception in an earlier step
            // skips the later ones.
            if (this.collector.Saving != null) await this.collector.Saving(record);
            if (this.collector.AlertSystem != null) await this.collector.AlertSystem.NewSampleAsync(this.collector, record);
            this.collector.Notify(record);
        }
    }
}
