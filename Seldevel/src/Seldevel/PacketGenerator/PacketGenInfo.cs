using System;

namespace Seldevel.PacketGenerator
{
    /// <summary>
    /// A kind of packet generator the scheduler can create.
    /// </summary>
    public class PacketGenInfo
    {
        public string ID { get; set; }
        public Func<PacketGenInfo, IPacketGenerator> CreateGenerator { get; set; }
    }
}
