using System;
using System.Threading.Tasks;
using Seldevel.PacketGenerator;

namespace PacketScheduling
{
    /// <summary>
    /// A batch of packets due at a monotonic time; released into the scheduler's queue, paced.
    /// </summary>
    public class ScheduledSend
    {
        private readonly string sendID;
        private readonly long dueTicks;
        private readonly PacketInformation[] packets;
        private readonly TimeSpan collectorDelay;
        private readonly PacketScheduler scheduler;

        public ScheduledSend(string sendID, long dueTicks, PacketInformation[] packets, TimeSpan collectorDelay, PacketScheduler scheduler)
        {
            this.sendID = sendID;
            this.dueTicks = dueTicks;
            this.packets = packets;
            this.collectorDelay = collectorDelay;
            this.scheduler = scheduler;
        }

        public long GetDueTicks() { return this.dueTicks; }

        public long GetPacketCount() { return this.packets.Length; }

        public TimeSpan GetCollectorDelay() { return this.collectorDelay; }

        public string GetSendID() { return this.sendID; }

        /// <summary>
        /// Queues the packets, each to be followed by the given gap.
        /// </summary>
        public Task ReleaseAsync(TimeSpan interval)
        {
            foreach (PacketInformation packet in this.packets) packet.TimeToSend = interval;
            this.scheduler.EnqueuePackets(this.packets);
            return Task.CompletedTask;
        }
    }
}
