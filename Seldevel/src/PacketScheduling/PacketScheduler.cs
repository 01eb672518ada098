/*
 * Queues outgoing packets, paces their transmission through packet generators, and routes replies
 * and errors back to registered collectors. The constructor and Restart start three loops that
 * share state. A dedicated send loop takes the head of the pending list once the previous packet's
 * TimeToSend has passed, and sends it through the generator named by its PacketTypeID. A schedule
 * loop releases the earliest due ScheduledSend only while the pending list is empty; the send loop
 * wakes it whenever that list drains. A read loop drains a channel of responses fed by generator
 * events and passes each response to its collector's handler, and all three loops end when the
 * shared CancellationTokenSource is cancelled.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Channels;
using Seldevel.PacketGenerator;
using Configuration;
using D;
using global::A;
using baa;

#nullable enable

namespace PacketScheduling
{
    public class PacketScheduler : IDisposable
    {
        /// <summary>
        /// Shared by every scheduler instance; GetOrCreateGenerator searches it by ID, ignoring
        /// case, to build a generator the first time a packet type is needed.
        /// </summary>
        public static readonly List<PacketGenInfo> GeneratorInfos = new();
        /// <summary>
        /// Packets waiting to be sent, head first; read and changed only under pendingPacketsLock,
        /// which the send loop also holds while choosing the next packet.
        /// </summary>
        private readonly List<PacketInformation> pendingPackets = new();
        private readonly object pendingPacketsLock = new();
        /// <summary>
        /// Keyed by lower-cased generator ID and locked on itself; holds one live generator per ID
        /// until Restart, RemoveGenerator or DetachRegistrableGenerators drops it.
        /// </summary>
        private readonly Dictionary<string, IPacketGenerator> generators = new();
        private readonly EventWaitHandle packetAvailable = new(false, EventResetMode.AutoReset);
        private readonly ConcurrentDictionary<string, CollectorHandler> collectors = new();
        private CancellationTokenSource cancellation = new();
        /// <summary>
        /// Unbounded and not completed anywhere here, so TryWrite from generator threads does not
        /// fail; the read loop consumes it, and Restart and StopAllGenerators empty it.
        /// </summary>
        private readonly Channel<PacketInformation> responses = Channel.CreateUnbounded<PacketInformation>();
        /// <summary>
        /// Kept sorted by due ticks by ScheduleSend, so the schedule loop only needs to look at the
        /// first entry.
        /// </summary>
        private readonly List<ScheduledSend> scheduledSends = new();
        private readonly object scheduledSendsLock = new();
        private readonly WakeSignal wakeSignal = new();

        private ExceptionHandler? errorHandler;

        /// <summary>
        /// Both values are TimeSpan ticks of 100 ns: 500000 is 50 ms, the longest per-packet gap
        /// handed to ReleaseAsync, and 500 is 50 µs, the shortest.
        /// </summary>
        private const long DefaultSendInterval = 500000L;
        private const long MinSendInterval = 500L;
        private readonly Action threadPrioritySetter;
        private readonly Action? sendLoopStarted;
        /// <summary>
        /// Both start at 0, so the first packet can go at once; after each send they hold its send
        /// time and its TimeToSend, which together fix when the next packet may go.
        /// </summary>
        private long lastSendTime;
        private long sendInterval;

        public PacketScheduler(Action threadPrioritySetter, Action onSendLoopStarted)
        {
            this.threadPrioritySetter = threadPrioritySetter;
            this.sendLoopStarted = onSendLoopStarted;
            // LongRunning gives the send loop its own thread, which it may block or spin on
            // without holding up the thread pool.
            _ = Task.Factory.StartNew(this.RunSendLoop, TaskCreationOptions.LongRunning);
            _ = Task.Run(this.RunReadLoopAsync);
            _ = Task.Run(this.RunScheduleLoopAsync);
        }

        public void AddErrorHandler(ExceptionHandler handler)
        {
            // Lock-free add: the handler is combined with the value last seen and published only
            // if no other thread changed the field meanwhile; otherwise the loop retries from the
            // value CompareExchange returned.
            var current = errorHandler;
            while (true)
            {
                var expected = current;
                var updated = (ExceptionHandler?) Delegate.Combine(expected, handler);
                current = Interlocked.CompareExchange(ref errorHandler, updated, expected);
                if (ReferenceEquals(current, expected))
                {
                    break;
                }
            }
        }

        public void RemoveErrorHandler(ExceptionHandler handler)
        {
            // Same retry loop as AddErrorHandler; removing the last handler leaves the field null,
            // which the ?.Invoke calls treat as no handler.
            var current = errorHandler;
            while (true)
            {
                var expected = current;
                var updated = (ExceptionHandler?) Delegate.Remove(expected, handler);
                current = Interlocked.CompareExchange(ref errorHandler, updated, expected);
                if (ReferenceEquals(current, expected))
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Drops one collector's queued probes for a trace beyond a given hop: with hop 5, hops 6
        /// and up are removed, while hop 5 and below and target probes stay. Packets the send loop
        /// has already taken are not affected.
        /// </summary>
        public void RemoveMatchingPackets(string collectorId, DateTime traceDateTime, ushort hop)
        {
            lock (this.pendingPacketsLock)
            {
                // Only need to remove the packets that are queued.
                for (var i = this.pendingPackets.Count - 1; i >= 0; i--)
                {
                    // Walking backwards means RemoveAt only shifts items already visited, so none
                    // is skipped.
                    PacketInformation packet = this.pendingPackets[i];
                    if (packet.CollectorID == collectorId && packet.TraceDateTime == traceDateTime && !packet.IsTargetProbe && packet.Hop > hop)
                    {
                        this.pendingPackets.RemoveAt(i);
                    }
                }
            }
        }

        /// <summary>
        /// Releases due scheduled sends only while the pending list is empty, so scheduled work
        /// waits until queued packets are out.
        /// </summary>
        private async Task RunScheduleLoopAsync()
        {
            var cancellationToken = this.cancellation.Token;
            while (!cancellationToken.IsCancellationRequested)
            {
                ScheduledSend? nextPacketsToSend = null;
                long? nextWaitTime = null;
                long nextPacketWaitAmount = 0;
                var minCollectorDelay = long.MaxValue;
                bool queueEmpty;
                lock (this.pendingPacketsLock) queueEmpty = this.pendingPackets.Count == 0;
                if (queueEmpty)
                {
                    lock (this.scheduledSendsLock)
                    {
                        var now = MonotonicClock.Now();
                        var first = this.scheduledSends.FirstOrDefault();
                        // Takes at most one due entry per pass; further due entries are picked up
                        // on later passes, after a wait of at least 1 ms.
                        if (first != null && first.GetDueTicks() <= now)
                        {
                            nextPacketsToSend = first;
                            // Sums packet counts and finds the smallest collector delay over every
                            // scheduled entry, including the one just taken, since it is removed
                            // only afterwards.
                            foreach (var scheduled in this.scheduledSends)
                            {
                                nextPacketWaitAmount += scheduled.GetPacketCount();
                                var ticks = scheduled.GetCollectorDelay().Ticks;
                                if (ticks < minCollectorDelay)
                                {
                                    minCollectorDelay = scheduled.GetCollectorDelay().Ticks;
                                }
                            }

                            this.scheduledSends.Remove(first);
                        }

                        // Computed after the removal, so the wait targets the entry that is now
                        // first.
                        var nextDue = this.scheduledSends.FirstOrDefault()?.GetDueTicks();
                        if (nextDue != null)
                        {
                            nextWaitTime = nextDue - now;
                        }
                        else
                        {
                            nextWaitTime = null;
                        }
                    }

                    if (nextPacketsToSend != null)
                    {
                        var nextAllowedPacketTime = DefaultSendInterval;
                        // Spreads the whole backlog over the shortest collector delay with a 2%
                        // margin. A delay of 100,000,000 ticks (10 s) and 400 packets give
                        // 100,000,000 / 1.02 / 400 ≈ 245,098 ticks, which lies between 500 and
                        // 500,000 and is used as is. 40,000 packets would give 2,450 ticks, while
                        // 4 packets would be capped at 500,000.
                        if (nextPacketWaitAmount > 0L)
                        {
                            nextAllowedPacketTime =
                                Math.Max(
                                    Math.Min(
                                        (int)(minCollectorDelay / 1.02 / nextPacketWaitAmount),
                                        nextAllowedPacketTime), MinSendInterval);
                        }

                        await nextPacketsToSend.ReleaseAsync(TimeSpan.FromTicks(nextAllowedPacketTime));
                    }
                }

                if (nextWaitTime != null)
                {
                    // Sleeps until the next entry is due, for at least 1 ms, unless ScheduleSend,
                    // the send loop draining its list, or a restart sets wakeSignal first.
                    await this.wakeSignal.WaitAsync((int) Math.Max(1L, nextWaitTime.Value / TimeSpan.TicksPerMillisecond), cancellationToken);
                }
                else
                {
                    // With nothing scheduled, or with packets still queued, the loop rechecks
                    // every 10 s unless woken earlier.
                    await this.wakeSignal.WaitAsync(TimeSpan.FromMilliseconds(10000.0), cancellationToken);
                }
            }
        }

        public void EnqueuePackets(params PacketInformation[] packets)
        {
            lock (this.pendingPacketsLock)
            {
                // Setting the event wakes the send loop from its timed or untimed wait on
                // packetAvailable.
                this.pendingPackets.AddRange(packets);
                this.packetAvailable.Set();
            }
        }

        public void PrependPackets(params PacketInformation[] packets)
        {
            lock (this.pendingPacketsLock)
            {
                // Inserted ahead of everything already queued, keeping their given order, so these
                // go out next.
                this.pendingPackets.InsertRange(0, packets);
                this.packetAvailable.Set();
            }
        }

        public void RegisterCollector(string collectorId, CollectorHandler handler)
        {
            // A second registration under an ID already in use throws instead of replacing the
            // handler.
            if (!this.collectors.TryAdd(collectorId, handler))
            {
                throw new ArgumentException(ErrorMessages.cs());
            }
        }

        private void HandlePacketResponse(object? sender, PacketInformation packet)
        {
            this.responses.Writer.TryWrite(packet);
        }

        private async Task RunReadLoopAsync()
        {
            var cancellationToken = this.cancellation.Token;
            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    var packet = await this.responses.Reader.ReadAsync(cancellationToken);
                    // Responses for collectors that aren't registered are dropped.
                    if (this.collectors.TryGetValue(packet.CollectorID, out var value))
                    {
                        await value.GetResponseHandler().Invoke(packet);
                    }
                }
                catch (OperationCanceledException)
                {
                }
                catch (Exception ex)
                {
                    // Handler failures are reported as non-fatal and reading goes on; cancellation
                    // simply ends the loop at its next check.
                    this.errorHandler?.Invoke(ex, false);
                }
            }
        }

        public void UnregisterCollector(string collectorId)
        {
            // An unknown ID is ignored; it throws only when the removal failed yet the ID is
            // present afterwards, that is, when it was registered again in between.
            if (!this.collectors.TryRemove(collectorId, out _) && this.collectors.ContainsKey(collectorId))
            {
                throw new Exception(ErrorMessages.cT());
            }
        }

        /// <summary>
        /// Returns the cached generator for the lower-cased ID, or builds one from GeneratorInfos
        /// and wires its response, exception and state events to this scheduler. An ID with no
        /// matching info throws ArgumentException, which the send loop uses to drop the packet.
        /// </summary>
        private IPacketGenerator GetOrCreateGenerator(string generatorId)
        {
            generatorId = generatorId.ToLowerInvariant();
            IPacketGenerator? packetGenerator;
            lock (this.generators)
            {
                this.generators.TryGetValue(generatorId, out packetGenerator);
            }

            if (packetGenerator == null)
            {
                var packetGenInfo = PacketScheduler.GeneratorInfos.FirstOrDefault(info => info.ID.Equals(generatorId, StringComparison.InvariantCultureIgnoreCase));
                if (packetGenInfo != null)
                {
                    lock (this.generators)
                    {
                        packetGenerator = packetGenInfo.CreateGenerator(packetGenInfo);
                        packetGenerator.ThreadPrioritySetter = this.threadPrioritySetter;
                        packetGenerator.OnPacketResponse += this.HandlePacketResponse;
                        packetGenerator.ContextException += this.HandleContextException;
                        // Generators that also implement IEventHandlerRegistry get the response
                        // handler through Register as well, plus RemoveGenerator as a state
                        // handler, so they can take themselves out of the cache.
                        if (packetGenerator is IEventHandlerRegistry registry)
                        {
                            registry.Register(new PacketResponseHandler(this.HandlePacketResponse));
                            registry.Register(new GeneratorStateHandler(this.RemoveGenerator));
                        }

                        this.generators.Add(generatorId, packetGenerator);
                    }
                }
            }

            packetGenerator = packetGenerator ?? throw new ArgumentException(ErrorMessages.ct() + generatorId + ErrorMessages.cU());
            // Called on every lookup, for cached and new generators alike.
            packetGenerator.EnsureStarted();
            return packetGenerator;
        }

        private void HandleContextException(Exception exception, string collectorId, bool isFatal)
        {
            if (collectorId == null)
            {
                this.errorHandler?.Invoke(exception, isFatal);
                return;
            }

            // A single wrapped exception is unwrapped so the collector sees the real cause; an
            // AggregateException with several inner exceptions is passed on as it is.
            if (exception is AggregateException aggregateException && aggregateException.InnerExceptions.Count == 1)
            {
                exception = exception.InnerException;
            }

            if (this.collectors.TryGetValue(collectorId, out var value))
            {
                // A collector's own handler takes the exception and isFatal is not passed to it;
                // only exceptions no collector claims reach the scheduler's handlers.
                value.GetErrorHandler().Invoke(exception);
                return;
            }

            this.errorHandler?.Invoke(exception, isFatal);
        }

        public void RemoveGenerator(IPacketGenerator generator, string generatorId)
        {
            generatorId = generatorId.ToLowerInvariant();
            lock (this.generators)
            {
                this.generators.TryGetValue(generatorId, out var packetGenerator);
                // Removes the entry only if it is this very instance, so a generator that has been
                // replaced cannot remove its successor.
                if (ReferenceEquals(packetGenerator, generator))
                {
                    this.generators.Remove(generatorId);
                }
            }
        }

        public void DetachGenerator(IPacketGenerator generator)
        {
            generator.OnPacketResponse -= this.HandlePacketResponse;
            generator.ContextException -= this.HandleContextException;
            // The cast throws InvalidCastException for a generator without IEventHandlerRegistry,
            // after the two events above have already been unhooked.
            var registry = (IEventHandlerRegistry)generator;
            registry.Unregister(new GeneratorStateHandler(this.RemoveGenerator));
            registry.Unregister(new PacketResponseHandler(this.HandlePacketResponse));
        }

        public void ScheduleSend(ScheduledSend scheduledSend)
        {
            lock (this.scheduledSendsLock)
            {
                // Replaces any entry with the same send ID; Monitor locks are reentrant, so the
                // nested lock in RemoveScheduledSend does not block.
                this.RemoveScheduledSend(scheduledSend.GetSendID());
                this.scheduledSends.Add(scheduledSend);
                this.scheduledSends.Sort(static (left, right) => left.GetDueTicks().CompareTo(right.GetDueTicks()));
            }

            this.wakeSignal.Set();
        }

        private void RemoveScheduledSend(string sendId)
        {
            lock (this.scheduledSendsLock)
            {
                ScheduledSend? match = null;
                // Only the first match is removed; ScheduleSend keeps IDs unique by removing an
                // entry before adding a new one.
                foreach (var scheduled in this.scheduledSends.Where(candidate => candidate.GetSendID() == sendId))
                {
                    match = scheduled;
                    break;
                }

                if (match != null)
                {
                    this.scheduledSends.Remove(match);
                }
            }
        }

        public void CancelSend(string sendId)
        {
            this.RemoveScheduledSend(sendId);
        }

        /// <summary>
        /// Each pass, under the list lock, takes the head packet if the previous packet's interval
        /// is over and its generator is not over-scheduled, then sends it outside the lock. It then
        /// waits: 1 ms while a generator is over-scheduled, a busy spin when under 1 ms remains, a
        /// timed wait on packetAvailable otherwise, or an untimed wait when the list is empty.
        /// </summary>
        private void RunSendLoop()
        {
            ThreadName.Set(ErrorMessages.cu());

            this.sendLoopStarted?.Invoke();

            PacketInformation? packetInformation = null;
            long now;
            long ticksToWait;
            bool queueEmpty;
            long spinTicks = 0L;
            var overScheduledFlag = false;
            using var manualResetEvent = new ManualResetEventSlim();
            var cancellationToken = this.cancellation.Token;
            // The hi-res packet transmission loop, triggered at fixed rate
            while (cancellationToken.IsCancellationRequested == false)
            {
                lock (this.pendingPacketsLock)
                {
                    now = MonotonicClock.Now();
                    // spinTicks > 0 means the previous pass chose to spin; this pass checks the
                    // interval again.
                    if (this.lastSendTime + this.sendInterval <= now)
                    {
                        // If we have a packet in queue
                        if (this.pendingPackets.Count > 0)
                        {
                            packetInformation = this.pendingPackets[0];

                            try
                            {
                                IPacketGenerator generator;
                                try
                                {
                                    // A packet whose type has no generator info is removed before
                                    // the wrapped exception reaches the catch below, so it cannot
                                    // block the head of the list.
                                    generator = this.GetOrCreateGenerator(packetInformation.PacketTypeID);
                                }
                                catch (ArgumentException ex)
                                {
                                    this.pendingPackets.RemoveAt(0); // remove the information before throwing. 
                                    throw new Exception($"{ex.Message}{ErrorMessages.cV()}{packetInformation.CollectorID}", ex);
                                }

                                // An over-scheduled generator leaves the packet at the head, to be
                                // tried again on a later pass.
                                if (generator.IsOverScheduled)
                                {
                                    if (!overScheduledFlag)
                                    {
                                        overScheduledFlag = true;
                                    }

                                    packetInformation = null; // so the routing waits for the receiver to catch up and does not send packets to avoid an overload.
                                }
                                else
                                {
                                    if (overScheduledFlag)
                                    {
                                        overScheduledFlag = false;
                                    }

                                    this.pendingPackets.RemoveAt(0);
                                }
                            }
                            catch (PacketDroppedException)
                            {
                                this.pendingPackets.RemoveAt(0);
                            }
                            catch (Exception ex)
                            {
                                this.errorHandler?.Invoke(ex, false);
                            }
                        }

                        // Wakes the schedule loop, which only releases due entries while this list
                        // is empty.
                        if (this.pendingPackets.Count == 0) this.wakeSignal.Set();
                    }

                    queueEmpty = this.pendingPackets.Count == 0;
                }

                if (packetInformation != null)
                {
                    try
                    {
                        if (packetInformation.GeneratorSettings == null)
                        {
                            throw new Exception(ErrorMessages.cv());
                        }

                        var packetGenerator = this.GetOrCreateGenerator(packetInformation.PacketTypeID);
                        // Sent outside pendingPacketsLock, so EnqueuePackets and PrependPackets
                        // are not held up while the generator works.
                        packetGenerator.SendPackets(new PacketInformation[] {packetInformation});
                        packetGenerator.PacketsSent++;
                        // Each packet sets the gap before the next one: sent at tick 1,000,000
                        // with a TimeToSend of 2 ms (20,000 ticks), the next packet may go at
                        // 1,020,000. A send that throws leaves both values unchanged.
                        this.lastSendTime = now;
                        this.sendInterval = packetInformation.TimeToSend.Ticks;
                    }
                    catch (PacketDroppedException)
                    {
                    }
                    catch (Exception ex)
                    {
                        this.errorHandler?.Invoke(ex, false);
                    }

                    packetInformation = null;
                }

                if (spinTicks > 0L)
                {
                    // While spinning, the time left is taken again, so the next pass spins until
                    // the interval elapses.
                    ticksToWait = this.lastSendTime + this.sendInterval - now;
                }
                else
                {
                    // Clamped to 0..sendInterval: a deadline in the past means no wait, and no
                    // wait exceeds one full interval.
                    ticksToWait = this.lastSendTime + this.sendInterval - now;
                    if (ticksToWait < 0L)
                    {
                        ticksToWait = 0L;
                    }
                    else if (ticksToWait > this.sendInterval)
                    {
                        ticksToWait = this.sendInterval;
                    }
                }

                spinTicks = 0L;
                if (overScheduledFlag)
                {
                    manualResetEvent.Wait(1);
                }
                else if (ticksToWait > 0L)
                {
                    // Below 1 ms (10,000 ticks) the loop spins, since the shortest timed wait is a
                    // whole millisecond; with 3,000 ticks left, the following passes run without
                    // blocking until the deadline.
                    if (ticksToWait < TimeSpan.TicksPerMillisecond)
                    {
                        spinTicks = ticksToWait;
                    }
                    else
                    {
                        // Truncated to whole milliseconds: 25,000 ticks waits 2 ms, and the next
                        // pass spins out the remaining 5,000. A new packet or cancellation ends
                        // the wait early.
                        var waitMilliseconds = (int) (ticksToWait / TimeSpan.TicksPerMillisecond);
                        WaitHandle.WaitAny(new WaitHandle[] { cancellationToken.WaitHandle, this.packetAvailable }, waitMilliseconds > 0 ? waitMilliseconds : 0);
                    }
                }
                else if (queueEmpty)
                {
                    // Idle until EnqueuePackets, PrependPackets or a restart sets the event, or
                    // this loop's token is cancelled; a cancelled loop leaves the event to the next.
                    WaitHandle.WaitAny(new WaitHandle[] { cancellationToken.WaitHandle, this.packetAvailable });
                }
            }
        }

        public void Restart()
        {
            // Discards queued responses so the new read loop does not deliver replies from before
            // the restart.
            while (this.responses.Reader.TryRead(out _))
            {
            }

            this.cancellation.Cancel();
            this.packetAvailable.Set();
            lock (this.generators)
            {
                foreach (var packetGenerator in generators)
                {
                    try
                    {
                        // Stop failures are swallowed so one generator cannot keep the others from
                        // stopping or the cache from being cleared.
                        packetGenerator.Value.Stop();
                    }
                    catch
                    {
                        // ignored
                    }
                }

                this.generators.Clear();
            }
            // A fresh token source for the new loops; the old loops keep the cancelled token they
            // captured when they started.
            this.cancellation = new CancellationTokenSource();
            // The new send loop checks the list on its first pass without waiting, so clearing the
            // signal loses no queued packet.
            this.packetAvailable.Reset();
            this.wakeSignal.Set();
            _ = Task.Factory.StartNew(this.RunSendLoop, TaskCreationOptions.LongRunning);
            _ = Task.Run(this.RunReadLoopAsync);
            _ = Task.Run(this.RunScheduleLoopAsync);
        }

        /// <summary>
        /// Cancels the loops and stops every generator without starting new loops or clearing the
        /// cache. Stop runs on a snapshot taken under the lock, so the lock is not held during
        /// Stop.
        /// </summary>
        public void StopAllGenerators()
        {
            while (this.responses.Reader.TryRead(out _))
            {
            }

            this.cancellation.Cancel();
            this.packetAvailable.Set();
            this.wakeSignal.Set(null);
            try
            {
                List<IPacketGenerator> list;
                lock (this.generators)
                {
                    list = this.generators.Select(pair => pair.Value).ToList();
                }

                foreach (var generator in list.ToList())
                {
                    try
                    {
                        generator.Stop();
                    }
                    catch
                    {
                        // ignored
                    }
                }
            }
            catch
            {
                // ignored
            }
        }

        internal void DetachRegistrableGenerators()
        {
            lock (this.generators)
            {
                // Iterates over a copy so entries can be removed during the loop; the removed
                // generators are neither stopped nor unhooked here.
                foreach (var keyValuePair in this.generators.ToList())
                {
                    if (keyValuePair.Value is IEventHandlerRegistry)
                    {
                        this.generators.Remove(keyValuePair.Key);
                    }
                }
            }
        }

        public void Dispose()
        {
            // Stops the loops and generators before disposing the wait handle and token source
            // they use.
            this.StopAllGenerators();
            this.packetAvailable.Dispose();
            this.cancellation.Dispose();
        }
    }
}
