/*
 * An empty interface that declares no members.
 */
namespace Dns.Interop
{
    public interface IDnsHost
    {
    }
}
