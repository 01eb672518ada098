/*
 * Callback shape for delivering a finished packet, as IcmpPacketGenerator raises it.
 */
namespace Seldevel.PacketGenerator
{
    public delegate void PacketResponseHandler(object sender, PacketInformation packet);
}
