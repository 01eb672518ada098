/*
 * A transport's connection state, where ForceDisconnected is distinct from a plain Disconnected.
 */
namespace Remoting
{
    public enum ConnectionState
    {
        Connected,
        Disconnected,
        ForceDisconnected,
    }
}
