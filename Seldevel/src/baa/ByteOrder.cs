/*
 * Both helpers produce big-endian output whatever the machine's own order is.
 */
using System.Net;

namespace baa
{
    /// <summary>
    /// Host to network byte order.
    /// </summary>
    internal static class ByteOrder
    {
        internal static uint HostToNetwork(uint value)
        {
            return (uint)IPAddress.HostToNetworkOrder((int)value);
        }

        internal static byte[] PortToNetwork(int port)
        {
            // Only the low 16 bits survive, so 8080 becomes the bytes 0x1F and 0x90.
            return new byte[] { (byte)(port >> 8), (byte)port };
        }
    }
}
