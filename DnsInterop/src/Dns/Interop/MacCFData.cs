/*
 * Bridges managed bytes and the CoreFoundation objects used by the DNS interop code. CFDataBuffer
 * pairs a managed byte array with a CFData holding the same bytes, built either from managed bytes
 * or from an existing CFData handle. SocketAddressConverter builds and parses BSD sockaddr layouts
 * for IPv4 and IPv6 endpoints on top of it. CFArrayHandle holds a retained CFArray and reads its
 * count and elements, and CFDataExtensions copies a CFData's bytes out without wrapping it. Each
 * wrapper releases its native reference once, through Dispose or through its finalizer.
 */
using System;
using System.Net;
using System.Runtime.InteropServices;
using CoreFoundation;
using ObjCRuntime;

namespace Dns.Interop
{
    [System.Reflection.DefaultMemberAttribute("Item")]
    class CFDataBuffer : IDisposable
    {
        private byte[] bytes;

        private NativeCFData data;

        public unsafe CFDataBuffer(byte[] bytes)
        {
            // Keeps the caller's array itself, not a copy, so later changes to that array show in
            // Data but not in the native CFData.
            this.bytes = bytes;
            // Pinning is needed only for the duration of the call, because CFDataCreate copies the
            // bytes into the new object.
            fixed (byte* pointer = bytes)
            {
                this.data = NativeCFData.FromBytes((IntPtr)pointer, bytes.Length);
            }
        }

        public CFDataBuffer(IntPtr handle)
        {
            // Passing owns false makes NativeCFData retain the handle, so the caller keeps its own
            // reference; the bytes are copied out once, here.
            this.data = new NativeCFData(handle, false);
            this.bytes = this.data.ToByteArray();
        }

        ~CFDataBuffer()
        {
            this.Release(false);
        }

        public void Dispose()
        {
            this.Release(true);
            GC.SuppressFinalize(this);
        }

        public IntPtr NativeHandle
        {
            get
            {
                return this.data.Handle;
            }
        }

        public byte[] Data
        {
            get
            {
                return this.bytes;
            }
        }

        public byte ByteAt(int index)
        {
            return this.bytes[index];
        }

        protected virtual void Release(bool disposing)
        {
            // Nulling the field makes any further Release calls do nothing.
            if (this.data != null)
            {
                this.data.Dispose();
                this.data = null;
            }
        }
    }

    class SocketAddressConverter : CFDataBuffer
    {
        public SocketAddressConverter(IPEndPoint endPoint)
            : base(SocketAddressConverter.ToSockAddr(endPoint))
        {
        }

        internal static IPEndPoint ParseSockAddr(IntPtr handle)
        {
            using (CFDataBuffer buffer = new CFDataBuffer(handle))
            {
                // Byte 1 holds the family, 30 for IPv6 and 2 for IPv4, as ToSockAddr writes it.
                // The port is big-endian in bytes 2–3, so bytes 31 and 144 give 31*256+144 = 8080.
                if (buffer.ByteAt(1) == 30)
                {
                    int port = (buffer.ByteAt(2) << 8) + buffer.ByteAt(3);
                    byte[] address = new byte[16];
                    Buffer.BlockCopy(buffer.Data, 8, address, 0, 16);
                    return new IPEndPoint(new IPAddress(address), port);
                }
                if (buffer.ByteAt(1) == 2)
                {
                    int port = (buffer.ByteAt(2) << 8) + buffer.ByteAt(3);
                    byte[] address = new byte[4];
                    Buffer.BlockCopy(buffer.Data, 4, address, 0, 4);
                    return new IPEndPoint(new IPAddress(address), port);
                }
                // Any other family throws ArgumentException, and the using block still disposes
                // the buffer.
                throw new ArgumentException();
            }
        }

        private static byte[] ToSockAddr(IPEndPoint endPoint)
        {
            if (endPoint == null)
            {
                throw new ArgumentNullException(Messages.e());
            }
            if (endPoint.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
            {
                byte[] sockAddr = new byte[16];
                sockAddr[0] = 16;
                sockAddr[1] = 2;
                sockAddr[2] = (byte)(endPoint.Port >> 8);
                sockAddr[3] = (byte)(endPoint.Port & 255);
                Buffer.BlockCopy(endPoint.Address.GetAddressBytes(), 0, sockAddr, 4, 4);
                return sockAddr;
            }
            if (endPoint.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6)
            {
                // The IPv6 layout is 28 bytes, with the 16 address bytes at offset 8. Flow
                // information at offsets 4–7 and the scope id at offsets 24–27 stay zero, so the
                // endpoint's scope id is not carried over.
                byte[] sockAddr = new byte[28];
                sockAddr[0] = 28;
                sockAddr[1] = 30;
                sockAddr[2] = (byte)(endPoint.Port >> 8);
                sockAddr[3] = (byte)(endPoint.Port & 255);
                Buffer.BlockCopy(endPoint.Address.GetAddressBytes(), 0, sockAddr, 8, 16);
                return sockAddr;
            }
            throw new ArgumentException();
        }
    }

    public class CFArrayHandle : INativeObject, IDisposable
    {
        internal IntPtr nativeArray;

        [DllImport(Constants.CoreFoundationLibrary)]
        public extern static nint CFArrayGetTypeID();
        [DllImport(Constants.CoreFoundationLibrary)]
        private extern static IntPtr CFArrayCreate(IntPtr allocator, IntPtr values, nint count, IntPtr callbacks);
        [DllImport(Constants.CoreFoundationLibrary)]
        internal extern static IntPtr CFArrayGetValueAtIndex(IntPtr array, nint index);
        [DllImport(Constants.CoreFoundationLibrary)]
        private extern static nint CFArrayGetCount(IntPtr array);

        internal CFArrayHandle(IntPtr handle)
            : this(handle, false)
        {
        }

        /// <summary>
        /// Passing owns true adopts a reference the caller already holds, while owns false retains
        /// the array, so the CFRelease in Release is always balanced.
        /// </summary>
        internal CFArrayHandle(IntPtr handle, bool owns)
        {
            // A zero handle is rejected before any retain, so an empty native result shows up here
            // as ArgumentNullException.
            if (handle == IntPtr.Zero)
            {
                throw new ArgumentNullException(Messages.A());
            }
            this.nativeArray = handle;
            if (!owns)
            {
                CoreFoundationNative.CFRetain(handle);
            }
        }

        /// <summary>
        /// يحصل على الهندل.
        /// </summary>
        /// <value>
        /// الهندل.
        /// </value>
        public IntPtr Handle
        {
            get
            {
                return this.nativeArray;
            }
        }

        ~CFArrayHandle()
        {
            this.Release(false);
        }

        public void Dispose()
        {
            this.Release(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Release(bool disposing)
        {
            if (this.nativeArray != IntPtr.Zero)
            {
                CoreFoundationNative.CFRelease(this.nativeArray);
                this.nativeArray = IntPtr.Zero;
            }
        }

        /// <summary>
        /// The element is not retained, so it stays valid only while this array holds its
        /// reference, and the index must lie between 0 and Count-1.
        /// </summary>
        public IntPtr ValueAt(nint index)
        {
            return CFArrayHandle.CFArrayGetValueAtIndex(this.nativeArray, index);
        }

        public static nint CountOf(IntPtr array)
        {
            return CFArrayHandle.CFArrayGetCount(array);
        }

        public nint Count
        {
            get
            {
                return CFArrayHandle.CFArrayGetCount(this.nativeArray);
            }
        }
    }

    public static class CFDataExtensions
    {
        [DllImport(Constants.CoreFoundationLibrary)]
        private extern static nint CFDataGetLength(IntPtr data);
        [DllImport(Constants.CoreFoundationLibrary)]
        private extern static IntPtr CFDataGetBytePtr(IntPtr data);

        /// <summary>
        /// The data is neither retained nor released here, so the caller must keep it alive during
        /// the copy; an empty CFData yields an empty array.
        /// </summary>
        public static byte[] ReadBytes(IntPtr data)
        {
            byte[] bytes = new byte[CFDataExtensions.CFDataGetLength(data)];
            Marshal.Copy(CFDataExtensions.CFDataGetBytePtr(data), bytes, 0, bytes.Length);
            return bytes;
        }
    }
}
