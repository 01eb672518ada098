/*
 * Checks when the latency alert conditions engage and recover as sample sets arrive. Each test
 * registers one condition on the collector's target host, then feeds sample sets 5 s apart along a
 * one-host route. Each set goes into the collector's series under its data lock and then to its
 * timeline, after which the test reads the condition's state or the alert log. The shared counter
 * fed stamps each sample with T0 plus 5 s per sample already fed, so a test can move it forward,
 * or use FeedAtAsync for an out-of-order time.
 */
using System;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using AlertLogs;
using c;
using Seldevel.Alerts;
using Seldevel.Alerts.Conditions;
using Seldevel.Controller;
using Xunit;

namespace Seldevel.Tests
{
    public class AlertConditionTests
    {
        private static readonly DateTime T0 = new DateTime(2026, 12, 1, 8, 0, 0, DateTimeKind.Utc);
        private readonly AlertSystem alerts = new AlertSystem();
        private readonly Collector collector;
        private readonly Category target;
        private readonly RouteRecord route;
        /// <summary>
        /// Count of sample sets fed so far; the next one from FeedAsync is stamped T0 plus 5 s
        /// times this count.
        /// </summary>
        private int fed;

        public AlertConditionTests()
        {
            // The first argument, "7", is the SessionID that the alert log entries carry in the
            // sample-count test.
            this.collector = new Collector("7", 7, IPAddress.Loopback, TimeSpan.FromSeconds(5), this.alerts, null);
            this.target = this.collector.TargetHost;
            this.route = new RouteRecord(new[] { this.target });
        }

        // Feeds sample sets 5 s apart, as the hub agent does: into the series, then the timeline.
        private async Task FeedAsync(int count, float latency)
        {
            for (int i = 0; i < count; i++) await this.FeedAtAsync(T0.AddSeconds(5 * this.fed++), latency);
        }

        private async Task FeedAtAsync(DateTime time, float latency)
        {
            SampleRecord record = new SampleRecord(false, time, TimeSpan.FromSeconds(5), this.route);
            record.GetLatencies()[1] = latency;
            // The series holds the record before the timeline is told of it, so anything that
            // reads the series on that notice already finds it.
            using (await this.collector.GetData().LockAsync("AssignNewSampleSet")) this.collector.GetData().GetSeries().TryAdd(record);
            await this.collector.GetTimeline().NewSampleSetAsync(record.GetDateTime());
        }

        [Fact]
        public async Task SampleCountEngagesOnFiveOfTenAndRecovers()
        {
            LatencySampleCountCondition condition = this.alerts.AddCondition<LatencySampleCountCondition>(this.collector, this.target);
            Assert.Equal((10, 5, 100f), (condition.SamplesToExamine, condition.SamplesOver, condition.OverMS));

            await this.FeedAsync(10, 20f);
            await this.FeedAsync(3, 150f);
            await this.FeedAsync(1, FloatChecks.Lost);
            Assert.Equal(d.ConditionState.NotEngaged, condition.CurrentConditionState);
            // The last ten are now five at 20 ms, three at 150, the lost one and this 101. That is
            // five over 100 ms only if the lost sample counts as over, and the engaged state shows
            // that it does.
            await this.FeedAsync(1, 101f);
            Assert.Equal(d.ConditionState.Engaged, condition.CurrentConditionState);
            // Samples with no reading do not use up the ten.
            await this.FeedAsync(8, FloatChecks.NoReading);
            Assert.Equal(d.ConditionState.Engaged, condition.CurrentConditionState);
            // The ten latest samples with a reading are now six at 30, the 101, the lost one and
            // two at 150: four over, so the condition recovers.
            await this.FeedAsync(6, 30f);
            Assert.Equal(d.ConditionState.NotEngaged, condition.CurrentConditionState);

            AlertLogEntry entry = Assert.Single(await this.alerts.GetAlertLogEntriesAsync());
            Assert.Equal("7", entry.SessionID);
            Assert.Same(condition, entry.Condition);
        }

        [Fact]
        public async Task OverTimeEngagesOnThirtySecondsOfSixHundredAndOldSamplesLeave()
        {
            LatencyOverTimeCondition condition = this.alerts.AddCondition<LatencyOverTimeCondition>(this.collector, this.target);
            // Samples at 0 to 45 s read 40 ms and those at 50 to 70 s are over the limit: 25 s
            // over, not yet 30.
            await this.FeedAsync(10, 40f);
            await this.FeedAsync(5, 300f);
            Assert.Equal(d.ConditionState.NotEngaged, condition.CurrentConditionState);
            await this.FeedAsync(1, 300f);
            Assert.Equal(d.ConditionState.Engaged, condition.CurrentConditionState);
            Assert.Single(await this.alerts.GetAlertLogEntriesAsync());

            // The first over-limit sample, 25 s before the sixth, is at the window's start after
            // 575 s more and leaves it 5 s later.
            await this.FeedAsync(115, 40f);
            Assert.Equal(d.ConditionState.Engaged, condition.CurrentConditionState);
            await this.FeedAsync(1, 40f);
            Assert.Equal(d.ConditionState.NotEngaged, condition.CurrentConditionState);
        }

        [Fact]
        public async Task SamplesWithoutReadingPushTheWindowStartBack()
        {
            LatencyOverTimeCondition condition = this.alerts.AddCondition<LatencyOverTimeCondition>(this.collector, this.target);
            await this.FeedAsync(6, 300f);
            // The newest sample is at 675 s, so 600 s back would reach 75 s and drop all six
            // over-limit samples. The condition stays engaged because the 130 samples without a
            // reading don't count toward the 600 s.
            await this.FeedAsync(130, FloatChecks.NoReading);
            Assert.Equal(d.ConditionState.Engaged, condition.CurrentConditionState);
        }

        [Fact]
        public async Task LateSampleMoreThanAWindowBackResetsTheTotal()
        {
            LatencyOverTimeCondition condition = this.alerts.AddCondition<LatencyOverTimeCondition>(this.collector, this.target);
            // Starts the times at 1000 s, so the late sample at T0 falls more than 600 s before
            // the sixth over-limit one at 1025 s.
            this.fed = 200;
            await this.FeedAsync(6, 300f);
            Assert.Equal(d.ConditionState.Engaged, condition.CurrentConditionState);

            // Anchored at the late sample, the window holds no over-limit time.
            await this.FeedAtAsync(T0, 40f);
            Assert.Equal(d.ConditionState.NotEngaged, condition.CurrentConditionState);
            // The next sample in order rebuilds the window from the series.
            await this.FeedAsync(1, 40f);
            Assert.Equal(d.ConditionState.Engaged, condition.CurrentConditionState);
        }
    }
}
