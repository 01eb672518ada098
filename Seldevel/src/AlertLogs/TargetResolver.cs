using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Dns.Interop;

namespace AlertLogs
{
    public static class TargetResolver
    {
        /// <summary>
        /// The first address of the preferred family, else the first address; throws when the name
        /// has none.
        /// </summary>
        public static async Task<IPAddress> ResolveIPAddress(IDnsService dnsResolver, ResolveOptions target)
        {
            AddressFamily family = target.PreferIPv6 ? AddressFamily.InterNetworkV6 : AddressFamily.InterNetwork;
            IPAddress[] addresses = await dnsResolver.ResolveAddressesAsync(target.Host, family);
            return addresses.FirstOrDefault(address => address.AddressFamily == family) ?? addresses.First();
        }
    }
}
