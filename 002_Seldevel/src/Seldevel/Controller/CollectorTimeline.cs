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
                c.SampleSeries series = this.collector.L().D();
                return series.Count > 0 ? series.c()[0].GetDateTime() : this.created;
            }
        }

        public async Task A(DateTime time)
        {
            c.SampleRecord record = null;
            using (await this.collector.L().A("NewSampleSet", time))
            {
                int index = this.collector.L().D().A(time);
                if (index >= 0) record = this.collector.L().D().c()[index];
            }
            if (record == null) return;
            if (this.collector.Saving != null) await this.collector.Saving(record);
            if (this.collector.AlertSystem != null) await this.collector.AlertSystem.NewSampleAsync(this.collector, record);
            this.collector.Notify(record);
        }
    }
}
