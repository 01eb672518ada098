using System.Net;

namespace baa
{
    /// <summary>
    /// Host to network byte order.
    /// </summary>
    internal static class bN
    {
        internal static uint A(uint value)
        {
            return (uint)IPAddress.HostToNetworkOrder((int)value);
        }

        internal static byte[] A(int port)
        {
            return new byte[] { (byte)(port >> 8), (byte)port };
        }
    }
}
