using System;

namespace Seldevel.PacketGenerator
{
    public interface IPacketGenerator
    {
        Action ThreadPrioritySetter { get; set; }
        event PacketResponseHandler OnPacketResponse;
        /// <summary>
        /// An error, the ID of the collector it concerns (or null) and whether it is fatal.
        /// </summary>
        event Action<Exception, string, bool> ContextException;
        bool IsOverScheduled { get; }
        int PacketsSent { get; set; }
        void SendPackets(PacketInformation[] packets);
        void Stop();
        void EnsureStarted();
    }
}
