/*
 * Wraps a CFNetwork host object, created from either a host name or an IP address, and resolves it
 * synchronously to reverse-lookup names or to addresses. Each query starts resolution for one info
 * type and checks the returned stream error and the success flag. It then copies the results out
 * of the CFArray the host returns, and cancels that info type in a finally block. The native host
 * reference is created at construction and released once, either by Dispose or by the finalizer.
 * Address results come back as raw sockaddr bytes, which are decoded here into IPAddress values.
 */
using System;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using CoreFoundation;
using ObjCRuntime;
using System.Net;

namespace Dns.Interop
{
    public class CFHostHandle : INativeObject, IDisposable
    {
        /// <summary>
        /// Full framework path that every DllImport below uses to load CFNetwork.
        /// </summary>
        private const string CFNetworkLibrary = "/System/Library/Frameworks/CFNetwork.framework/CFNetwork";

        /// <summary>
        /// Owned reference returned by a CFHostCreate call; it is zero once released, which makes
        /// later Release calls do nothing.
        /// </summary>
        private IntPtr handle;

        [DllImport(CFNetworkLibrary)]
        private extern static IntPtr CFHostCreateWithName(IntPtr allocator, IntPtr hostName);
        [DllImport(CFNetworkLibrary)]
        private extern static IntPtr CFHostCreateWithAddress(IntPtr allocator, IntPtr address);
        [DllImport(CFNetworkLibrary)]
        private extern static bool CFHostStartInfoResolution(IntPtr host, CFHostHandle.InfoType info, ref CFHostHandle.StreamError error);
        [DllImport(CFNetworkLibrary)]
        private extern static bool CFHostCancelInfoResolution(IntPtr host, CFHostHandle.InfoType info);
        [DllImport(CFNetworkLibrary)]
        private extern static IntPtr CFHostGetAddressing(IntPtr host, ref bool hasBeenResolved);
        [DllImport(CFNetworkLibrary)]
        private extern static IntPtr CFHostGetNames(IntPtr host, ref bool hasBeenResolved);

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
                return this.handle;
            }
        }

        /// <summary>
        /// تهيئة مضيف CoreFoundation جديد.
        /// </summary>
        public CFHostHandle(string hostName)
        {
            using (CFString cFString = new CFString(hostName))
            {
                this.handle = CFHostHandle.CFHostCreateWithName(IntPtr.Zero, cFString.Handle);
            }
        }

        /// <summary>
        /// تهيئة مضيف CoreFoundation جديد.
        /// </summary>
        public CFHostHandle(IPAddress address)
        {
            // The address is wrapped as a sockaddr held in CFData, and port 0 only fills the
            // endpoint's required port; the wrapper is disposed right after the host is created.
            using (SocketAddressConverter sockAddr = new SocketAddressConverter(new IPEndPoint(address, 0)))
            {
                this.handle = CFHostHandle.CFHostCreateWithAddress(IntPtr.Zero, sockAddr.NativeHandle);
            }
        }

        ~CFHostHandle()
        {
            this.Release(false);
        }

        protected virtual void Release(bool disposing)
        {
            // Checking for zero and then clearing the field means Dispose followed by finalization
            // releases the host only once.
            if (this.handle != IntPtr.Zero)
            {
                CoreFoundationNative.CFRelease(this.handle);
                this.handle = IntPtr.Zero;
            }
        }

        public void Dispose()
        {
            this.Release(true);
            // Release has already run, so the finalizer would have nothing left to do.
            GC.SuppressFinalize(this);
        }

        /// <param name="throwOnError">ما إذا كان سيتم طرح بعض الاستثناءات عند حدوث خطأ أم لا.</param>
        /// <returns>يعيد النتائج.</returns>
        public string[] GetNames(bool throwOnError)
        {
            CFHostHandle.StreamError error = default(CFHostHandle.StreamError);
            bool resolved = CFHostHandle.CFHostStartInfoResolution(this.handle, CFHostHandle.InfoType.Names, ref error);
            // The stream error is checked before the success flag, so a failed lookup reports its
            // code and domain rather than the generic message.
            if (error.ErrorCode != 0)
            {
                if (throwOnError)
                {
                    throw new Exception(string.Format(Messages.a(), Messages.B(), error.ErrorCode, error.Domain));
                }
                return new string[0];
            }
            else
            {
                if (!resolved)
                {
                    if (throwOnError)
                    {
                        throw new Exception(Messages.b());
                    }
                    return new string[0];
                }
                try
                {
                    // If the host holds no names, the pointer passed here is zero and the
                    // CFArrayHandle constructor throws ArgumentNullException out of this method.
                    using (CFArrayHandle names = new CFArrayHandle(CFHostHandle.CFHostGetNames(this.handle, ref resolved)))
                    {
                        nint count = names.Count;
                        string[] result = new string[count];
                        for (int i = 0; i < count; i++)
                        {
                            // Each element is an unretained CFString pointer that stays valid
                            // while the array is held, and the CFString wrapper converts it to a
                            // managed string.
                            result[i] = new CFString(names.ValueAt(i));
                        }
                        return result;
                    }
                }
                finally
                {
                    // The finally block ends resolution of the names info type after both a normal
                    // return and a thrown exception.
                    CFHostHandle.CFHostCancelInfoResolution(this.handle, CFHostHandle.InfoType.Names);
                }
            }
        }

        public IPAddress[] GetAddresses()
        {
            CFHostHandle.StreamError error = default(CFHostHandle.StreamError);
            // Unlike GetNames, this method has no quiet mode, and every failure throws
            // DnsException.
            bool resolved = CFHostHandle.CFHostStartInfoResolution(this.handle, CFHostHandle.InfoType.Addresses, ref error);
            if (error.ErrorCode != 0)
            {
                throw new DnsException(Messages.C());
            }
            if (!resolved)
            {
                throw new DnsException(Messages.b());
            }
            try
            {
                using (CFArrayHandle addresses = new CFArrayHandle(CFHostHandle.CFHostGetAddressing(this.handle, ref resolved)))
                {
                    nint count = addresses.Count;
                    IPAddress[] result = new IPAddress[count];
                    for (int i = 0; i < count; i++)
                    {
                        byte[] sockAddr = CFDataExtensions.ReadBytes(addresses.ValueAt(i));
                        // Each element is a sockaddr, with the length in byte 0, the address
                        // family in byte 1 and the port in bytes 2–3. Fewer than eight bytes
                        // cannot hold an IPv4 address at offsets 4–7.
                        if (sockAddr.Length < 8)
                        {
                            throw new DnsException(Messages.c() + BitConverter.ToString(sockAddr));
                        }
                        byte[] addressBytes;
                        // Family 2 is the value ToSockAddr writes for IPv4, and the four address
                        // bytes start at offset 4; for example, bytes 16,2,0,0,10,0,0,1 give
                        // 10.0.0.1.
                        if (sockAddr[1] == 2)
                        {
                            addressBytes = new byte[4];
                            Buffer.BlockCopy(sockAddr, 4, addressBytes, 0, 4);
                        }
                        else
                        {
                            // Family 30 is the value ToSockAddr writes for IPv6; its 16 address
                            // bytes start at offset 8, after four bytes of flow information.
                            if (sockAddr[1] != 30)
                            {
                                throw new DnsException(Messages.D() + BitConverter.ToString(sockAddr));
                            }
                            addressBytes = new byte[16];
                            Buffer.BlockCopy(sockAddr, 8, addressBytes, 0, 16);
                        }
                        result[i] = new IPAddress(addressBytes);
                    }
                    return result;
                }
            }
            finally
            {
                CFHostHandle.CFHostCancelInfoResolution(this.handle, CFHostHandle.InfoType.Addresses);
            }
        }

        /// <summary>
        /// These values go straight to the native calls, so they must keep CFHostInfoType's
        /// numbering.
        /// </summary>
        private enum InfoType
        {
            Addresses = 0,
            Names = 1,
            Reachability = 2
        }

        /// <summary>
        /// The sequential layout mirrors CFStreamError, a CFIndex-sized domain followed by a 32-bit
        /// error code, and an ErrorCode of 0 means no error.
        /// </summary>
        private struct StreamError
        {
            public nint Domain;
            public int ErrorCode;
        }
    }
}
