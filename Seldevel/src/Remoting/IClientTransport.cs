namespace Remoting
{
    /// <summary>
    /// A remote client's connection to the server; handed in by the client that connects.
    /// </summary>
    public interface IClientTransport
    {
        event ConnectionChangedHandler ConnectionChangedEvent;
    }
}
