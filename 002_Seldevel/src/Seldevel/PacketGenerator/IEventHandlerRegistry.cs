namespace Seldevel.PacketGenerator
{
    /// <summary>
    /// A generator that takes handlers by registration: A registers, a unregisters.
    /// </summary>
    public interface IEventHandlerRegistry
    {
        void A(PacketResponseHandler handler);
        void A(GeneratorStateHandler handler);
        void a(PacketResponseHandler handler);
        void a(GeneratorStateHandler handler);
    }
}
