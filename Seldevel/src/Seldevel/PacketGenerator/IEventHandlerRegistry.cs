namespace Seldevel.PacketGenerator
{
    /// <summary>
    /// A generator that takes handlers by registration.
    /// </summary>
    public interface IEventHandlerRegistry
    {
        void Register(PacketResponseHandler handler);
        void Register(GeneratorStateHandler handler);
        void Unregister(PacketResponseHandler handler);
        void Unregister(GeneratorStateHandler handler);
    }
}
