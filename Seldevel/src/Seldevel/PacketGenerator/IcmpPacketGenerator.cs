/*
 * Each packet becomes its own unawaited async echo, and an interlocked count of echoes still
 * outstanding lets callers throttle through IsOverScheduled. Results leave through
 * OnPacketResponse and failures through ContextException; with no subscriber, they are dropped.
 * Stop and EnsureStarted only flip the reporting flag, so echoes already in flight still run to
 * completion.
 */
using System;
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using Seldevel.Controller;

namespace Seldevel.PacketGenerator
{
    /// <summary>
    /// Sends each packet as an ICMP echo with the hop as its TTL and raises the answer, or a lost
    /// packet after the collector's timeout.
    /// </summary>
    public class IcmpPacketGenerator : IPacketGenerator
    {
        public const string TypeID = "icmp";
        public static readonly PacketGenInfo Info = new PacketGenInfo { ID = TypeID, CreateGenerator = info => new IcmpPacketGenerator() };
        private const int MaxInFlight = 256;
        private static readonly byte[] Payload = new byte[32];
        private int inFlight;
        private volatile bool stopped;

        public Action ThreadPrioritySetter { get; set; }
        public event PacketResponseHandler OnPacketResponse;
        public event Action<Exception, string, bool> ContextException;
        public bool IsOverScheduled => this.inFlight >= MaxInFlight;
        public int PacketsSent { get; set; }

        public void SendPackets(PacketInformation[] packets)
        {
            foreach (PacketInformation packet in packets)
            {
                Interlocked.Increment(ref this.inFlight);
                // The task is discarded, but SendAsync catches its own errors, so none escape
                // unobserved.
                _ = this.SendAsync(packet);
            }
        }

        private async Task SendAsync(PacketInformation packet)
        {
            try
            {
                // The settings must be CollectorOptions; any other type throws here and is
                // reported through ContextException.
                TimeSpan timeout = ((CollectorOptions)packet.GeneratorSettings).Timeout;
                using (Ping ping = new Ping())
                {
                    Stopwatch stopwatch = Stopwatch.StartNew();
                    // The hop becomes the TTL and the don't-fragment flag is set, so for hop 3 the
                    // echo expires at the third router, which replies from its own address.
                    PingReply reply = await ping.SendPingAsync(packet.TargetAddress, (int)timeout.TotalMilliseconds, Payload, new PingOptions(packet.Hop, true));
                    // TtlExpired and TimeExceeded count as answers because either reply comes from
                    // the router at that hop; any other status, such as a timeout, marks the
                    // packet lost.
                    bool answered = reply.Status == IPStatus.Success || reply.Status == IPStatus.TtlExpired || reply.Status == IPStatus.TimeExceeded;
                    packet.ResponseAddress = answered ? reply.Address : null;
                    packet.Latency = answered ? (float)stopwatch.Elapsed.TotalMilliseconds : c.FloatChecks.Lost;
                }
                if (!this.stopped) this.OnPacketResponse?.Invoke(this, packet);
            }
            catch (Exception ex)
            {
                this.ContextException?.Invoke(ex, packet.CollectorID, false);
            }
            finally
            {
                Interlocked.Decrement(ref this.inFlight);
            }
        }

        public void Stop()
        {
            this.stopped = true;
        }

        public void EnsureStarted()
        {
            this.stopped = false;
        }
    }
}
