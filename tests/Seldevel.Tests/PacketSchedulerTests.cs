/*
 * Tests for PacketScheduler that swap in a recording generator. Each test instance registers it in
 * the static GeneratorInfos list under a fresh type id, so packets built with Packet reach it. The
 * test then plays the network: it reads what was sent, answers packets, and toggles OverScheduled
 * or the Gate. Errors the scheduler reports land in the errors queue for the asserts. Two tests
 * drive a whole Collector instead, one over real loopback ICMP and one with the recorder put ahead
 * of the ICMP entry by AsProgramGenerator. WaitUntil gives every asynchronous step up to ten
 * seconds.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using PacketScheduling;
using Seldevel.Alerts;
using Seldevel.Alerts.Conditions;
using Seldevel.Controller;
using Seldevel.PacketGenerator;
using Xunit;

namespace Seldevel.Tests
{
    // In the app collection: a test that stands in for the program's ICMP generator must meet no other scheduler.
    [Collection("app")]
    public class PacketSchedulerTests
    {
        // A generator that records what it is given and answers or fails only when told to.
        internal class RecordingGenerator : IPacketGenerator
        {
            /// <summary>
            /// Packets in the order SendPackets got them; tests count this queue or drain it to
            /// answer each packet.
            /// </summary>
            public readonly ConcurrentQueue<PacketInformation> Sent = new ConcurrentQueue<PacketInformation>();
            /// <summary>
            /// One clock reading per packet, parallel to Sent; it is filled first, so when Sent
            /// holds n packets SentAt already holds n readings.
            /// </summary>
            public readonly ConcurrentQueue<long> SentAt = new ConcurrentQueue<long>();
            /// <summary>
            /// Starts set, so SendPackets passes at once; Reset makes the next send block inside
            /// the generator until Set.
            /// </summary>
            public readonly ManualResetEventSlim Gate = new ManualResetEventSlim(true);
            /// <summary>
            /// Raised to make the scheduler hold queued packets and lowered to release them;
            /// volatile because the test thread writes it while the scheduler's thread reads it.
            /// </summary>
            public volatile bool OverScheduled;
            /// <summary>
            /// Counts Stop calls; in the tests below Restart and StopAllGenerators each add one.
            /// </summary>
            public int Stops;
            public Action ThreadPrioritySetter { get; set; }
            public event PacketResponseHandler OnPacketResponse;
            public event Action<Exception, string, bool> ContextException;
            public bool IsOverScheduled => this.OverScheduled;
            public int PacketsSent { get; set; }
            /// <summary>
            /// Waits on the gate before recording anything, so a blocked send keeps the calling
            /// scheduler thread inside this method.
            /// </summary>
            public void SendPackets(PacketInformation[] packets)
            {
                this.Gate.Wait();
                foreach (PacketInformation packet in packets) { this.SentAt.Enqueue(A.MonotonicClock.Now()); this.Sent.Enqueue(packet); }
            }
            public void Stop() { this.Stops++; }
            public void EnsureStarted() { }
            /// <summary>
            /// Hands the packet back through OnPacketResponse with this generator as sender, as if
            /// an answer had arrived.
            /// </summary>
            public void Answer(PacketInformation packet) { this.OnPacketResponse?.Invoke(this, packet); }
            public void Fail(Exception error, string collector) { this.ContextException?.Invoke(error, collector, false); }
        }

        // Schedulers made until the result is disposed send the program's probes through the generator.
        internal static IDisposable AsProgramGenerator(IPacketGenerator generator)
        {
            // CreateGenerator ignores its argument and returns the given instance to every
            // scheduler that asks.
            PacketGenInfo info = new PacketGenInfo { ID = IcmpPacketGenerator.TypeID, CreateGenerator = i => generator };
            // Inserted at index 0 so it stands ahead of any entry already holding the ICMP type
            // id.
            PacketScheduler.GeneratorInfos.Insert(0, info);
            // The disposable removes this very info object, and Disposable.Create runs the action
            // only on the first Dispose.
            return System.Reactive.Disposables.Disposable.Create(() => PacketScheduler.GeneratorInfos.Remove(info));
        }

        /// <summary>
        /// xUnit builds a new instance per test, so each test gets its own generator, type id and
        /// scheduler.
        /// </summary>
        private readonly RecordingGenerator generator = new RecordingGenerator();
        /// <summary>
        /// The entry added in the constructor stays in the static list, so a fresh id per instance
        /// keeps one test's packets from matching an earlier test's generator.
        /// </summary>
        private readonly string type = "recording-" + Guid.NewGuid();
        private readonly PacketScheduler scheduler = new PacketScheduler(() => { }, null);
        private readonly ConcurrentQueue<Exception> errors = new ConcurrentQueue<Exception>();

        public PacketSchedulerTests()
        {
            // Registered before any packet is enqueued so the scheduler can find this type when it
            // sends.
            PacketScheduler.GeneratorInfos.Add(new PacketGenInfo { ID = this.type, CreateGenerator = info => this.generator });
            // The fatal flag is ignored; every reported error is queued for later asserts.
            this.scheduler.AddErrorHandler((error, fatal) => this.errors.Enqueue(error));
        }

        /// <summary>
        /// All packets from this helper share one trace time, which RemoveMatchingPackets is later
        /// keyed on; a null packetType means the recorder's own type.
        /// </summary>
        private PacketInformation Packet(string collector, ushort hop, string packetType = null, bool target = false)
        {
            return new PacketInformation { CollectorID = collector, TraceDateTime = new DateTime(2026, 1, 1), Hop = hop, IsTargetProbe = target, PacketTypeID = packetType ?? this.type, GeneratorSettings = new CollectorOptions() };
        }

        private static void WaitUntil(Func<bool> condition)
        {
            // SpinUntil returns false after ten seconds rather than throwing, so the condition is
            // asserted again to fail the test on a timeout.
            SpinWait.SpinUntil(condition, TimeSpan.FromSeconds(10));
            Assert.True(condition());
        }

        [Fact]
        public async Task CollectorTracesLoopbackThroughTheScheduler()
        {
            // The static list keeps entries across tests, so the real ICMP info is added only if
            // absent.
            if (!PacketScheduler.GeneratorInfos.Contains(IcmpPacketGenerator.Info)) PacketScheduler.GeneratorInfos.Add(IcmpPacketGenerator.Info);
            Collector collector = new Collector("loop", 1, IPAddress.Loopback, TimeSpan.FromMilliseconds(200), new AlertSystem(), this.scheduler);
            collector.Start();
            // Three samples at 200 ms intervals give the later asserts more than one trace to
            // compare.
            WaitUntil(() => collector.GetData().GetSeries().Count >= 3);
            await collector.CloseAsync(false);

            c.SampleRecord record = collector.GetData().GetSeries().GetValues()[1];
            // Loopback is reached in one hop, so the route holds only the target host.
            Assert.Equal(new[] { collector.TargetHost }, record.GetRoute().GetHosts());
            Assert.Equal(IPAddress.Loopback, collector.TargetHost.IPAddress);
            Assert.InRange(record.GetLatency(collector.TargetHost), 0.0001f, 1000f);
            // Every sample must report the same route.
            Assert.Single(collector.GetData().GetSeries().GetValues().Select(sample => sample.GetRoute()).Distinct());
            Assert.Empty(this.errors);
        }

        [Fact]
        public async Task TargetThatStopsAnsweringEngagesSampleCountCondition()
        {
            AlertSystem alerts = new AlertSystem();
            Collector collector = new Collector("down", 1, IPAddress.Loopback, TimeSpan.FromMilliseconds(100), alerts, this.scheduler);
            LatencySampleCountCondition condition = alerts.AddCondition<LatencySampleCountCondition>(collector, collector.TargetHost);
            // From here the collector's ICMP probes go to the recorder, which the loop below
            // answers itself.
            using (AsProgramGenerator(this.generator))
            {
                collector.Start();
                // Every probe is lost, as the ICMP generator reports one that gets no answer.
                WaitUntil(() =>
                {
                    // Each drained probe is answered as lost, and the wait ends once the count
                    // condition has engaged.
                    while (this.generator.Sent.TryDequeue(out PacketInformation packet)) { packet.Latency = c.FloatChecks.Lost; this.generator.Answer(packet); }
                    return condition.CurrentConditionState == d.ConditionState.Engaged;
                });
            }
            await collector.CloseAsync(false);
            // Even with no answers, the first sample's route still ends at the target host.
            Assert.Same(collector.TargetHost, collector.GetData().GetSeries().GetValues()[0].GetRoute().GetHosts().Last());
        }

        [Fact]
        public void UnknownTypeFailsAloneAndUnknownCollectorsAnswersAreDropped()
        {
            ConcurrentQueue<PacketInformation> answers = new ConcurrentQueue<PacketInformation>();
            this.scheduler.RegisterCollector("c1", new CollectorHandler(packet => { answers.Enqueue(packet); return Task.CompletedTask; }, error => { }));
            // Registering an id twice throws, and the first handler stays in place, as the answer
            // for hop 4 below shows.
            Assert.Throws<ArgumentException>(() => this.scheduler.RegisterCollector("c1", new CollectorHandler(null, null)));

            // The unknown-type packet fails alone, while hop 2 in the same call is still sent.
            this.scheduler.EnqueuePackets(this.Packet("c1", 1, "no-such-type"), this.Packet("c1", 2));
            WaitUntil(() => this.generator.Sent.Count == 1);
            Assert.Equal(2, this.generator.Sent.Single().Hop);
            // The reported error names the collector and wraps an ArgumentException.
            Assert.Contains(this.errors, error => error.Message.Contains("c1") && error.InnerException is ArgumentException);

            // No collector named ghost is registered, so this answer must be dropped without
            // reaching c1's handler.
            this.generator.Answer(this.Packet("ghost", 3));
            this.generator.Answer(this.Packet("c1", 4));
            WaitUntil(() => answers.Count == 1);
            // Gives a late delivery time to show up before asserting that only hop 4 arrived.
            Thread.Sleep(50);
            Assert.Equal(4, Assert.Single(answers).Hop);

            this.scheduler.UnregisterCollector("c1");
            // After unregistering, answers for c1 are no longer delivered.
            this.generator.Answer(this.Packet("c1", 5));
            Thread.Sleep(50);
            Assert.Single(answers);
        }

        [Fact]
        public void RemoveMatchingPacketsDropsDeeperQueuedProbesOfThatTrace()
        {
            // A first packet gets the send loop going before OverScheduled holds the rest.
            this.scheduler.EnqueuePackets(this.Packet("c1", 1));
            WaitUntil(() => this.generator.Sent.Count == 1);
            this.generator.OverScheduled = true;
            PacketInformation otherTrace = this.Packet("c1", 5);
            // One second later, so this c1 packet belongs to another trace.
            otherTrace.TraceDateTime = otherTrace.TraceDateTime.AddSeconds(1);
            this.scheduler.EnqueuePackets(this.Packet("c1", 2), this.Packet("c1", 3), this.Packet("c1", 4, null, true), this.Packet("c2", 5), otherTrace);
            // Lets the scheduler take in the batch while it is held.
            Thread.Sleep(20);
            // Traced: c1:2 is at the given hop and stays. c1:3 is deeper and goes. c1:4 is deeper
            // but a target probe and stays. c2:5 is another collector and c1:5 another trace, so
            // only hop 3 is removed and the rest keep their order.
            this.scheduler.RemoveMatchingPackets("c1", new DateTime(2026, 1, 1), 2);
            this.generator.OverScheduled = false;
            WaitUntil(() => this.generator.Sent.Count == 5);
            Assert.Equal(new[] { "c1:1", "c1:2", "c1:4", "c2:5", "c1:5" }, this.generator.Sent.Select(packet => packet.CollectorID + ":" + packet.Hop));
        }

        [Fact]
        public void ScheduledBatchesAreReleasedWhenDueReplacedBySendIdOrCancelled()
        {
            long now = A.MonotonicClock.Now();
            // Due times are clock readings plus TimeSpan ticks.
            this.scheduler.ScheduleSend(new ScheduledSend("s1", now, new[] { this.Packet("c1", 1) }, TimeSpan.FromSeconds(1), this.scheduler));
            // A second s1 replaces the first, so hop 1 is never sent and hops 2 and 3 go instead.
            this.scheduler.ScheduleSend(new ScheduledSend("s1", now, new[] { this.Packet("c1", 2), this.Packet("c1", 3) }, TimeSpan.FromSeconds(1), this.scheduler));
            this.scheduler.ScheduleSend(new ScheduledSend("s2", now + TimeSpan.FromMilliseconds(300).Ticks, new[] { this.Packet("c2", 9) }, TimeSpan.FromSeconds(1), this.scheduler));
            // s3 would be due at 200 ms but is cancelled before that.
            this.scheduler.ScheduleSend(new ScheduledSend("s3", now + TimeSpan.FromMilliseconds(200).Ticks, new[] { this.Packet("c3", 7) }, TimeSpan.FromSeconds(1), this.scheduler));
            this.scheduler.CancelSend("s3");

            WaitUntil(() => this.generator.Sent.Count == 2);
            Assert.Equal(new ushort[] { 2, 3 }, this.generator.Sent.Select(packet => packet.Hop));
            WaitUntil(() => this.generator.Sent.Count == 3);
            // Leaves time for a cancelled batch to appear; only s1's two packets and s2's one may
            // have gone.
            Thread.Sleep(100);
            Assert.Equal(new[] { "c1", "c1", "c2" }, this.generator.Sent.Select(packet => packet.CollectorID));
            // The first batch paces its two packets; the gap it gives is below the 50 ms default.
            Assert.InRange(this.generator.Sent.First().TimeToSend, TimeSpan.FromTicks(500), TimeSpan.FromMilliseconds(50));
        }

        [Fact]
        public void RestartKeepsQueuedPacketsAndStopEndsSending()
        {
            // A first send starts the loop; OverScheduled then holds hop 2 in the queue across the
            // restart.
            this.scheduler.EnqueuePackets(this.Packet("c1", 1));
            WaitUntil(() => this.generator.Sent.Count == 1);
            this.generator.OverScheduled = true;
            this.scheduler.EnqueuePackets(this.Packet("c1", 2));
            Thread.Sleep(20);
            this.scheduler.Restart();
            // Restart stops the generator once but keeps hop 2, which goes out when the hold is
            // lifted.
            Assert.Equal(1, this.generator.Stops);
            this.generator.OverScheduled = false;
            WaitUntil(() => this.generator.Sent.Count == 2);

            this.scheduler.StopAllGenerators();
            // A second Stop; packets enqueued after it are not sent.
            Assert.Equal(2, this.generator.Stops);
            this.scheduler.EnqueuePackets(this.Packet("c1", 3));
            Thread.Sleep(100);
            Assert.Equal(2, this.generator.Sent.Count);
        }

        [Fact]
        public void RestartWhileAPacketIsBeingSentLeavesLaterPacketsToTheNewLoop()
        {
            // Hop 1 will block inside SendPackets until the gate is set.
            this.generator.Gate.Reset();
            this.scheduler.EnqueuePackets(this.Packet("c1", 1));
            // Lets the send loop reach the blocked call before Restart runs.
            Thread.Sleep(50);
            this.scheduler.Restart();
            this.generator.Gate.Set();
            // The held packet is recorded once, after release.
            WaitUntil(() => this.generator.Sent.Count == 1);
            Thread.Sleep(50);
            // The old loop has finished its send; each later packet still goes out.
            this.scheduler.EnqueuePackets(this.Packet("c1", 2));
            // Each later packet is awaited alone, so one left behind between the old and new loop
            // would fail its own wait.
            WaitUntil(() => this.generator.Sent.Count == 2);
            this.scheduler.EnqueuePackets(this.Packet("c1", 3));
            WaitUntil(() => this.generator.Sent.Count == 3);
        }

        [Fact]
        public void PacketsLessThanAMillisecondApartArePaced()
        {
            PacketInformation[] packets = Enumerable.Range(1, 5).Select(hop => this.Packet("c1", (ushort)hop)).ToArray();
            // 5000 ticks is half a millisecond between packets.
            foreach (PacketInformation packet in packets) packet.TimeToSend = TimeSpan.FromTicks(5000);
            this.scheduler.EnqueuePackets(packets);
            WaitUntil(() => this.generator.Sent.Count == 5);
            // Each checked gap must be at least 4000 clock units against the 5000 asked, leaving a
            // fifth as slack.
            long[] sentAt = this.generator.SentAt.ToArray();
            // From the second gap on: the first send's time also holds its first call's start-up.
            for (int i = 2; i < sentAt.Length; i++) Assert.True(sentAt[i] - sentAt[i - 1] >= 4000);
        }
    }
}
