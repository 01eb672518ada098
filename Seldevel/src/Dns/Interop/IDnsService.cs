/*
 * A single asynchronous forward lookup: a host name and an address family go in, and an array of
 * addresses comes out.
 */
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace Dns.Interop
{
    /// <summary>
    /// Forward name lookups.
    /// </summary>
    public interface IDnsService
    {
        Task<IPAddress[]> ResolveAddressesAsync(string hostName, AddressFamily family);
    }
}
