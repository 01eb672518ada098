/*
 * Callback shape for reporting a generator together with its ID string.
 */
namespace Seldevel.PacketGenerator
{
    public delegate void GeneratorStateHandler(IPacketGenerator generator, string generatorId);
}
