/*
 * Treats null, IPAddress.Any, IPAddress.None and IPv6Any as unresolved addresses.
 */
using System.Net;

namespace AlertLogs
{
    public static class AddressValidator
    {
        public static bool IsUnresolved(IPAddress address)
        {
            return address == null || address.Equals(IPAddress.Any) || address.Equals(IPAddress.None) || address.Equals(IPAddress.IPv6Any);
        }
    }
}
