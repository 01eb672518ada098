/*
 * Picks a local network interface for a target address by comparing prefix bits against each
 * interface's unicast addresses, and skips interfaces that are down.
 */
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace F
{
    public static class NetworkInterfaceLookup
    {
        /// <summary>
        /// The interface whose route reaches the address: the one on its subnet, the loopback
        /// interface for a loopback address, else the one with a default gateway.
        /// </summary>
        public static NetworkInterface FindForAddress(IPAddress address)
        {
            NetworkInterface[] up = NetworkInterface.GetAllNetworkInterfaces().Where(candidate => candidate.OperationalStatus != OperationalStatus.Down).ToArray();
            // When several interfaces share a subnet, the first match in the system's enumeration
            // order wins.
            NetworkInterface onSubnet = up.FirstOrDefault(candidate => candidate.GetIPProperties().UnicastAddresses.Any(unicast => OnSubnet(address, unicast)));
            if (onSubnet != null) return onSubnet;
            if (IPAddress.IsLoopback(address)) return up.FirstOrDefault(candidate => candidate.NetworkInterfaceType == NetworkInterfaceType.Loopback);
            // Null when no interface is up or none has a gateway.
            return up.FirstOrDefault(candidate => candidate.GetIPProperties().GatewayAddresses.Any());
        }

        private static bool OnSubnet(IPAddress address, UnicastIPAddressInformation unicast)
        {
            if (address.AddressFamily != unicast.Address.AddressFamily) return false;
            byte[] target = address.GetAddressBytes(), own = unicast.Address.GetAddressBytes();
            // Compares the first PrefixLength bits, most significant first. A /24 prefix checks
            // three whole bytes, and a /20 prefix checks two bytes plus the masks 0x80 down to
            // 0x10 of the third; a /0 prefix matches every address of the same family.
            for (int bit = 0; bit < unicast.PrefixLength; bit++)
            {
                int mask = 0x80 >> (bit % 8);
                if ((target[bit / 8] & mask) != (own[bit / 8] & mask)) return false;
            }
            return true;
        }
    }
}
