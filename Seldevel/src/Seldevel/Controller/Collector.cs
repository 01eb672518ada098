/*
 * Runs the live trace of one session and turns its answers into routes and sample sets. Start
 * registers a handler with the scheduler once and starts TraceLoopAsync. While the status is
 * Running, that loop calls SendTracePass every interval, which queues one probe per hop under a
 * shared trace time. The scheduler hands each answer to OnResponseAsync, which collects it in
 * passes. When a pass is complete, RecordAsync stores it in CollectorData under its async lock and
 * the timeline is told. CloseAsync cancels the loop and unregisters from the scheduler. Each
 * status change is published through the status observable.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;
using AlertLogs;
using PacketScheduling;
using Seldevel.Alerts;
using Seldevel.Common;
using Seldevel.ExceptionManagement;
using Seldevel.Model;
using Seldevel.PacketGenerator;

namespace Seldevel.Controller
{
    /// <summary>
    /// The live trace of one session: every trace interval it sends one probe per hop through the
    /// packet scheduler and turns the answers into a route and a sample set.
    /// </summary>
    public class Collector : ICollector
    {
        /// <summary>
        /// Probes per pass, numbered 1 to 30; it is also the last hop of a pass the target never
        /// answered.
        /// </summary>
        internal const int MaxHops = 30;
        private readonly string id;
        private readonly TimeSpan traceInterval;
        private IPAddress targetAddress;
        private string target;
        private readonly PacketScheduler scheduler;
        private readonly CollectorData data = new CollectorData();
        private readonly CollectorOptions options = new CollectorOptions();
        private readonly CollectorHosts hosts = new CollectorHosts();
        private readonly CollectorTimeline timeline;
        /// <summary>
        /// Pending passes, keyed by trace time, each mapping hop number to the answer received.
        /// Entries are added by SendTracePass and removed once complete, always under a lock on
        /// this dictionary.
        /// </summary>
        private readonly Dictionary<DateTime, Dictionary<int, PacketInformation>> passes = new Dictionary<DateTime, Dictionary<int, PacketInformation>>();
        private readonly CancellationTokenSource closing = new CancellationTokenSource();
        private readonly List<CommentRecord> comments = new List<CommentRecord>();
        private readonly List<ITargetBlock<c.SampleRecord>> queues = new List<ITargetBlock<c.SampleRecord>>();
        private readonly NetworkSetSource networkSets;
        private CollectorStatus status = CollectorStatus.Paused;
        public CollectorMode Mode;
        public CollectorStatusObservable _statusObservable;
        /// <summary>
        /// Starts at MaxValue, so the first noted time always replaces it.
        /// </summary>
        private DateTime earliestScanned = DateTime.MaxValue;
        /// <summary>
        /// 0 until the first Start; swapped with Interlocked.Exchange so registration and the loop
        /// happen only once.
        /// </summary>
        private int started;

        internal Collector(string id, long? sessionID, IPAddress targetAddress, TimeSpan traceInterval, AlertSystem alertSystem, PacketScheduler scheduler)
        {
            this.id = id;
            this.SessionID = sessionID;
            this.targetAddress = targetAddress;
            this.traceInterval = traceInterval;
            this.AlertSystem = alertSystem;
            this.scheduler = scheduler;
            this.timeline = new CollectorTimeline(this);
            this.networkSets = new NetworkSetSource(this);
            this._statusObservable = new CollectorStatusObservable(this);
            // The target's host entry; SetTargetAddressAsync changes its address in place instead
            // of adding a new host.
            this.TargetHost = this.hosts.GetOrAdd(targetAddress);
            this.target = targetAddress.ToString();
        }

        internal AlertSystem AlertSystem { get; }

        /// <summary>
        /// Writes a new sample set to the session's store.
        /// </summary>
        internal Func<c.SampleRecord, Task> Saving { get; set; }

        public long? SessionID { get; internal set; }

        public string SessionUniqueID { get; internal set; }

        public string SentinelUniqueID { get; internal set; }

        public ExceptionManager ExceptionManager { get; } = new ExceptionManager();

        /// <summary>
        /// A null session ID reads as 0.
        /// </summary>
        public long GetSessionID() { return this.SessionID ?? 0; }

        /// <summary>
        /// The name of the machine the collector traces from.
        /// </summary>
        public string GetMachineName() { return Environment.MachineName; }

        /// <summary>
        /// The target as described when the session was made.
        /// </summary>
        public string GetTarget() { return this.target; }

        internal void SetTarget(string description) { this.target = description; }

        public CollectorHosts GetHosts() { return this.hosts; }

        public NetworkSetSource GetNetworkSets() { return this.networkSets; }

        /// <summary>
        /// Traces the target at a new address from now on.
        /// </summary>
        public Task SetTargetAddressAsync(IPAddress address, ResolveOptions options)
        {
            // Later passes probe the new address, and OnResponseAsync compares every answer with
            // it, including answers to passes already in flight.
            this.targetAddress = address;
            this.TargetHost.IPAddress = address;
            this.target = options.Host;
            return Task.CompletedTask;
        }

        public void ReportError(Exception error)
        {
            this.ExceptionManager.Add(error);
        }

        public Task UpdateCommentAsync(CommentRecord comment, CommentAction action)
        {
            lock (this.comments)
            {
                // Removing by comment ID first makes an upsert replace any earlier copy; a Remove
                // of an unknown ID changes nothing.
                this.comments.RemoveAll(known => known.GetCommentID() == comment.GetCommentID());
                if (action == CommentAction.Upsert) this.comments.Add(comment);
            }
            return Task.CompletedTask;
        }

        internal CommentRecord[] Comments
        {
            // A copy is returned so callers can enumerate without holding the lock.
            get { lock (this.comments) return this.comments.ToArray(); }
        }

        /// <summary>
        /// Posts each new sample set to the queue until the result is disposed.
        /// </summary>
        public IDisposable SubscribeQueue(ITargetBlock<c.SampleRecord> queue)
        {
            lock (this.queues) this.queues.Add(queue);
            // Disposing removes one occurrence, so a queue subscribed twice needs both results
            // disposed.
            return System.Reactive.Disposables.Disposable.Create(() => { lock (this.queues) this.queues.Remove(queue); });
        }

        internal void Notify(c.SampleRecord record)
        {
            // The result of Post is ignored, so a queue that declines a record misses it.
            lock (this.queues) foreach (ITargetBlock<c.SampleRecord> queue in this.queues) queue.Post(record);
        }

        public Category TargetHost { get; }

        public CollectorStatus Status => this.status;

        public string GetID() { return this.id; }

        public CollectorData GetData() { return this.data; }

        public CollectorOptions GetOptions() { return this.options; }

        public CollectorTimeline GetTimeline() { return this.timeline; }

        /// <summary>
        /// The trace interval.
        /// </summary>
        public TimeSpan GetTraceInterval() { return this.traceInterval; }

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
        public void NoteEarliestScanned(DateTime earliest)
        {
            // Keeps the minimum of all noted times.
            if (earliest < this.earliestScanned) this.earliestScanned = earliest;
        }

        public long GetStartTime()
        {
            // Blocks on the async lock, so calling this while already holding the data lock would
            // wait forever, because the semaphore is not reentrant. It returns -1 for an empty
            // series, else the first sample's Unix time.
            using (this.data.LockAsync("GetStartTime").Result)
            {
                return this.data.GetSeries().Count == 0 ? -1 : Seldevel.Utils.UnixTimeExtensions.ToUnixTime(this.data.GetSeries().GetValues()[0].GetDateTime());
            }
        }

        /// <summary>
        /// Traces every interval until paused or closed; the first start registers with the scheduler.
        /// </summary>
        public void Start()
        {
            // A closed collector cannot restart. Every later Start only sets Running again, and
            // the loop started the first time picks that up.
            if (this.status == CollectorStatus.Closed) return;
            this.SetStatus(CollectorStatus.Running);
            if (Interlocked.Exchange(ref this.started, 1) == 1) return;
            this.scheduler.RegisterCollector(this.id, new CollectorHandler(this.OnResponseAsync, this.ReportError));
            _ = Task.Run(this.TraceLoopAsync);
        }

        public Task PauseAsync()
        {
            // Only Running moves to Paused; Paused and Closed stay as they are.
            if (this.status == CollectorStatus.Running) this.SetStatus(CollectorStatus.Paused);
            return Task.CompletedTask;
        }

        public Task CloseAsync(bool flag)
        {
            if (this.status == CollectorStatus.Closed) return Task.CompletedTask;
            this.SetStatus(CollectorStatus.Closed);
            // Cancelling wakes the loop from its delay so it can exit; the scheduler is only
            // touched if Start registered with it.
            this.closing.Cancel();
            if (this.started == 1)
            {
                this.scheduler.CancelSend(this.id);
                this.scheduler.UnregisterCollector(this.id);
            }
            return Task.CompletedTask;
        }

        private void SetStatus(CollectorStatus status)
        {
            this.status = status;
            // Observers run synchronously on the caller's thread.
            this._statusObservable.OnNext(status);
        }

        private async Task TraceLoopAsync()
        {
            while (!this.closing.IsCancellationRequested)
            {
                // While paused, the loop still wakes every interval but sends nothing.
                if (this.status == CollectorStatus.Running) this.SendTracePass();
                try
                {
                    // Cancellation is swallowed here; the while condition then ends the loop.
                    await Task.Delay(this.traceInterval, this.closing.Token);
                }
                catch (OperationCanceledException)
                {
                }
            }
        }

        private void SendTracePass()
        {
            DateTime traceTime = DateTime.UtcNow;
            // All 30 probes carry the same trace time, which is the key that matches their answers
            // back to this pass.
            PacketInformation[] packets = Enumerable.Range(1, MaxHops).Select(hop => new PacketInformation
            {
                CollectorID = this.id,
                TraceDateTime = traceTime,
                Hop = (ushort)hop,
                PacketTypeID = IcmpPacketGenerator.TypeID,
                GeneratorSettings = this.options,
                TargetAddress = this.targetAddress,
            }).ToArray();
            // The pass is registered before scheduling, so even the quickest answer finds it.
            lock (this.passes) this.passes[traceTime] = new Dictionary<int, PacketInformation>();
            this.scheduler.ScheduleSend(new ScheduledSend(this.id, global::A.MonotonicClock.Now(), packets, this.traceInterval, this.scheduler));
        }

        /// <summary>
        /// A pass is complete once every hop up to the target (or up to MaxHops) has answered or
        /// timed out; deeper probes still queued are dropped once the target answers. A pass the
        /// target did not answer ends on the target with the last probe's lost reading.
        /// </summary>
        private async Task OnResponseAsync(PacketInformation packet)
        {
            Dictionary<int, PacketInformation> pass;
            int lastHop;
            lock (this.passes)
            {
                // Answers after close, or for a pass that is unknown or already completed, are
                // dropped. A second answer for a hop overwrites the first.
                if (this.status == CollectorStatus.Closed || !this.passes.TryGetValue(packet.TraceDateTime, out pass)) return;
                pass[packet.Hop] = packet;
                // The last hop is the lowest hop answered by the target, or 30 if none was.
                // Example: hops 1 to 5 are in and hop 4 came from the target, so lastHop is 4. All
                // of hops 1 to 4 are present, so the pass completes. If hop 2 were missing,
                // lastHop would become 0 and the pass would keep waiting.
                lastHop = pass.Values.Where(answer => this.targetAddress.Equals(answer.ResponseAddress)).Select(answer => (int)answer.Hop).DefaultIfEmpty(MaxHops).Min();
                if (Enumerable.Range(1, lastHop).Any(hop => !pass.ContainsKey(hop))) lastHop = 0;
                else this.passes.Remove(packet.TraceDateTime);
            }
            // An answer from the target removes its pass's still-queued probes from the scheduler,
            // matched by collector, trace time and this hop.
            if (this.targetAddress.Equals(packet.ResponseAddress)) this.scheduler.RemoveMatchingPackets(this.id, packet.TraceDateTime, packet.Hop);
            if (lastHop == 0) return;
            // pass is read outside the lock, which works because a completed pass has already been
            // removed from passes.
            PacketInformation[] answers = Enumerable.Range(1, lastHop).Select(hop => pass[hop]).ToArray();
            IPAddress[] addresses = answers.Select(answer => answer.ResponseAddress ?? IPAddress.Any).ToArray();
            // The final slot is forced to the target even when its probe timed out; other lost
            // hops keep IPAddress.Any.
            addresses[lastHop - 1] = this.targetAddress;
            // The timeline hears of the set only if the series accepted it.
            if (await this.RecordAsync(packet.TraceDateTime, addresses, answers.Select(answer => answer.Latency).ToArray()))
            {
                await this.timeline.NewSampleSetAsync(packet.TraceDateTime);
            }
        }

        /// <summary>
        /// Adds a stored sample set of the session.
        /// </summary>
        internal Task LoadAsync(DateTime traceTime, IPAddress[] addresses, float[] latencies)
        {
            return this.RecordAsync(traceTime, addresses, latencies);
        }

        /// <summary>
        /// Adds a sample set for the hops' addresses and latencies, on the latest route if it has the
        /// same hosts, else on a new one.
        /// </summary>
        private async Task<bool> RecordAsync(DateTime traceTime, IPAddress[] addresses, float[] latencies)
        {
            // Hosts are resolved before the data lock is taken.
            Category[] route = addresses.Select(this.hosts.GetOrAdd).ToArray();
            c.SampleRecord record;
            using (await this.data.LockAsync("AssignNewSampleSet", traceTime))
            {
                c.RouteRecord routeRecord = this.data.GetRoutes().Latest;
                // Only the latest route is compared. Returning to an older route therefore makes a
                // new record; with 3 routes stored, it gets object ID 4.
                if (routeRecord == null || !routeRecord.GetHosts().SequenceEqual(route))
                {
                    routeRecord = new c.RouteRecord(route);
                    routeRecord.SetObjectID(this.data.GetRoutes().Count + 1);
                    this.data.GetRoutes().Add(routeRecord);
                }
                // The start flag is true only for the first set in the series.
                record = new c.SampleRecord(this.data.GetSeries().Count == 0, traceTime, this.traceInterval, routeRecord);
                // Latency i goes to slot i + 1, because hops are numbered from 1.
                for (int i = 0; i < latencies.Length; i++) record.GetLatencies()[i + 1] = latencies[i];
                // False means the series refused the record, for example a duplicate time.
                return this.data.GetSeries().TryAdd(record);
            }
        }
    }
}
