/*
 * A callback told which client transport changed and its new connection state.
 */
namespace Remoting
{
    public delegate void ConnectionChangedHandler(IClientTransport transport, ConnectionState state);
}
