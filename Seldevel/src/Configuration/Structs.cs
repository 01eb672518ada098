/*
 * Defines four sequential-layout socket address structs for IPv4 and IPv6. Each family has a
 * length-prefixed form, with a length byte and a family byte, and a compact form with a two-byte
 * family. Each struct can be built from an IPAddress, which fills the family and address and
 * zeroes the port. It can also be built from an IPEndPoint, which runs the address constructor
 * first and then overwrites the port. ToIPAddress and GetPort read the stored bytes back. Size is
 * taken once from Marshal.SizeOf, and the length-prefixed forms copy it into their first byte.
 */
using System;
using System.Net;
using System.Runtime.InteropServices;
using PacketScheduling;
using baa;

namespace Configuration
{
    /// <summary>
    /// Length-prefixed IPv6 layout: 1 + 1 + 2 + 4 + 16 + 4 bytes, and each uint falls on a 4-byte
    /// boundary, so Size, and with it TotalLength, is 28.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct SockAddrIn6 : IEndpointAddress
    {
        public static int Size = Marshal.SizeOf(typeof (SockAddrIn6));
        public byte TotalLength;
        public byte Family;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)] public byte[] PortBytes;
        public uint FlowInfo;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)] public byte[] AddressBytes;
        public uint ScopeId; // Scope ID


        public SockAddrIn6(IPAddress address)
        {
            this.TotalLength = (byte) SockAddrIn6.Size; // Structure length
            this.Family = 0x1E; // 30
            this.PortBytes = new byte[2];
            this.FlowInfo = default;
            // GetAddressBytes gives 4 bytes for an IPv4 address and 16 for IPv6, so the check
            // below turns any IPv4 address away with an exception.
            this.AddressBytes = address.GetAddressBytes();
            if (this.AddressBytes.Length != 16) throw new Exception(string.Format(ErrorMessages.In(), this.AddressBytes.Length, ErrorMessages.IO()));
            this.ScopeId = ByteOrder.HostToNetwork((uint) address.ScopeId);
        }

        public SockAddrIn6(IPEndPoint endPoint) : this(endPoint.Address)
        {
            // Runs after the address constructor and replaces its two zero bytes, so an instance
            // built from a bare IPAddress reports port 0.
            this.PortBytes = ByteOrder.PortToNetwork(endPoint.Port); // Port in network byte order
        }

        public IPAddress ToIPAddress()
        {
            // Only the 16 stored bytes are used; the stored ScopeId is not passed on, so the
            // result has scope 0.
            return new IPAddress(this.AddressBytes);
        }

        public ushort GetPort()
        {
            // Swaps the two port bytes before BitConverter reads them in host order; on a
            // little-endian host, stored bytes {0x1F, 0x90} become {0x90, 0x1F} and read back as
            // 0x1F90, which is 8080.
            return BitConverter.ToUInt16(new[] {this.PortBytes[1], this.PortBytes[0]}, 0);
        }
    }

    //------------------------------------- IPv4 and IPv6 ------------------
    // Address Structure (SOCKADDR_IN)
    //
    // A. IPv4 address
    //
    //  struct sockaddr_in {
    //   short   sin_family;     // AF_INET
    //   u_short sin_port;       // Network Byte Order
    //   in_addr sin_addr;       // Internet address
    //   char    sin_zero[8];    // Reserved field
    //  };
    //
    //  struct in_addr {
    //   union {
    //    struct {
    //     u_char  s_b1,s_b2,s_b3,s_b4;  // network byte order, 8 bits each
    //    } S_un_b;
    //    struct {
    //     u_short s_w1,s_w2;            // network byte order, 16 bits each
    //    } S_un_w;
    //    u_long  S_addr;                // network byte order, 32 bits
    //   } S_un;
    //
    //  Reference: http://msdn.microsoft.com/library/default.asp?url=/library
    //             /en-us/winsock/winsock/sockaddr_2.asp
    // -------------------------------------------------------------------

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct SockAddrIn : IEndpointAddress
    {
        /// <summary>
        /// Length-prefixed IPv4 layout: 1 + 1 + 2 + 4 + 8 bytes, all byte-aligned, so Size and the
        /// stored TotalLength are 16.
        /// </summary>
        public static int Size = Marshal.SizeOf(typeof (SockAddrIn));
        public byte TotalLength;
        public byte Family;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)] public byte[] PortBytes;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public byte[] AddressBytes;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)] public byte[] Padding; // sin_zero


        //  Constructor for IPv4 address:
        public SockAddrIn(IPAddress address)
        {
            this.TotalLength = (byte) SockAddrIn.Size; // Structure length
            // 2 is the AF_INET value of the sockaddr_in layout described above.
            this.Family = 2;
            this.PortBytes = new byte[2];
            // An IPv4 address gives exactly the 4 bytes AddressBytes is sized for; this
            // constructor stores the array as returned, without a length test.
            this.AddressBytes = address.GetAddressBytes();
            this.Padding = new byte[8];
        }

        //  Constructor for initializing with the IPEndPoint object
        public SockAddrIn(IPEndPoint endPoint) : this(endPoint.Address)
        {
            this.PortBytes = ByteOrder.PortToNetwork(endPoint.Port); // sin_port in network byte order
        }

        public IPAddress ToIPAddress()
        {
            return new IPAddress(this.AddressBytes);
        }

        public ushort GetPort()
        {
            return BitConverter.ToUInt16(new[] {this.PortBytes[1], this.PortBytes[0]}, 0);
        }
    }


    // IPv6 (28 bytes)

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct SockAddrIn6Compact : IEndpointAddress
    {
        /// <summary>
        /// Same fields as SockAddrIn6, but with a two-byte family in place of the length and family
        /// bytes: 2 + 2 + 4 + 16 + 4 gives the 28 bytes noted above.
        /// </summary>
        public static int Size = Marshal.SizeOf(typeof (SockAddrIn6Compact));
        public short Family;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)] public byte[] PortBytes;
        public uint FlowInfo; // Flow info
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)] public byte[] AddressBytes;
        public uint ScopeId; // Scope ID


        public SockAddrIn6Compact(IPAddress address)
        {
            // The IPv6 family value, as in SockAddrIn6.
            this.Family = 0x1E; // 30, address family
            this.PortBytes = new byte[2];
            this.FlowInfo = default;
            this.AddressBytes = address.GetAddressBytes();
            // Same 16-byte test as in SockAddrIn6, so IPv4 addresses are rejected here too.
            if (this.AddressBytes.Length != 16) throw new Exception(string.Format(ErrorMessages.In(), this.AddressBytes.Length, ErrorMessages.Io()));
            this.ScopeId = ByteOrder.HostToNetwork((uint) address.ScopeId);
        }

        public SockAddrIn6Compact(IPEndPoint endPoint) : this(endPoint.Address)
        {
            this.PortBytes = ByteOrder.PortToNetwork(endPoint.Port); // Port in network byte order
        }

        public IPAddress ToIPAddress()
        {
            return new IPAddress(this.AddressBytes);
        }

        public ushort GetPort()
        {
            return BitConverter.ToUInt16(new[] {this.PortBytes[1], this.PortBytes[0]}, 0);
        }
    }


    /// <summary>
    /// Compact IPv4 form matching the sockaddr_in layout above: 2 + 2 + 4 + 8 = 16 bytes, with the
    /// family as a short and no length byte.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct SockAddrInCompact : IEndpointAddress
    {
        public static int Size = Marshal.SizeOf(typeof (SockAddrInCompact));
        public short Family;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)] public byte[] PortBytes;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public byte[] AddressBytes;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)] public byte[] Padding; // sin_zero

        public SockAddrInCompact(IPAddress address)
        {
            this.Family = 2; //  Address family
            this.PortBytes = new byte[2];
            this.AddressBytes = address.GetAddressBytes();
            this.Padding = new byte[8];
        }

        public SockAddrInCompact(IPEndPoint endPoint) : this(endPoint.Address)
        {
            this.PortBytes = ByteOrder.PortToNetwork(endPoint.Port); // sin_port in network byte order
        }

        public IPAddress ToIPAddress()
        {
            return new IPAddress(this.AddressBytes);
        }

        public ushort GetPort()
        {
            return BitConverter.ToUInt16(new[] {this.PortBytes[1], this.PortBytes[0]}, 0);
        }
    }
}
