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
        private const string CFNetworkLibrary = "/System/Library/Frameworks/CFNetwork.framework/CFNetwork";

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
            // Port 0 is used because only the address matters for a reverse lookup.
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
            if (this.handle != IntPtr.Zero)
            {
                CoreFoundationNative.CFRelease(this.handle);
                this.handle = IntPtr.Zero;
            }
        }

        public void Dispose()
        {
            this.Release(true);
            GC.SuppressFinalize((object)this);
        }

        /// <param name="throwOnError">ما إذا كان سيتم طرح بعض الاستثناءات عند حدوث خطأ أم لا.</param>
        /// <returns>يعيد النتائج.</returns>
        public string[] GetNames(bool throwOnError)
        {
            CFHostHandle.StreamError error;
            error = default(CFHostHandle.StreamError);
            // The resolution runs synchronously, so this call blocks the calling thread until it
            // finishes or fails.
            bool resolved = CFHostHandle.CFHostStartInfoResolution(this.handle, CFHostHandle.InfoType.Names, ref error);
            // A nonzero error code is checked before the return value, so a reported stream error
            // takes priority over a plain false result.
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
                string[] result;
                try
                {
                    // The names array is borrowed from the host, so the wrapper retains it and
                    // releases it again when disposed.
                    using (CFArrayHandle names = new CFArrayHandle(CFHostHandle.CFHostGetNames(this.handle, ref resolved)))
                    {
                        nint num = names.Count;
                        string[] array = new string[(long)num];
                        for (int i = 0; (long)i < num; i++)
                        {
                            IntPtr value = names.ValueAt((nint)i);
                            array[i] = (string)new CFString(value);
                        }
                        result = array;
                    }
                }
                finally
                {
                    // Cancelling here runs whether the conversion succeeds or throws.
                    CFHostHandle.CFHostCancelInfoResolution(this.handle, CFHostHandle.InfoType.Names);
                }
                return result;
            }
        }

        public IPAddress[] GetAddresses()
        {
            CFHostHandle.StreamError error;
            error = default(CFHostHandle.StreamError);
            bool resolved = CFHostHandle.CFHostStartInfoResolution(this.handle, CFHostHandle.InfoType.Addresses, ref error);
            if (error.ErrorCode != 0)
            {
                throw new DnsException(Messages.C());
            }
            if (!resolved)
            {
                throw new DnsException(Messages.b());
            }
            IPAddress[] result;
            try
            {
                using (CFArrayHandle addresses = new CFArrayHandle(CFHostHandle.CFHostGetAddressing(this.handle, ref resolved)))
                {
                    nint num = addresses.Count;
                    IPAddress[] array = new IPAddress[(long)num];
                    for (int i = 0; (long)i < num; i++)
                    {
                        byte[] array2 = CFDataExtensions.ReadBytes(addresses.ValueAt((nint)i));
                        // Fewer than 8 bytes cannot hold the family byte and an IPv4 address at
                        // offset 4, so such input is rejected before any copy.
                        if (array2.Length < 8)
                        {
                            throw new DnsException(Messages.c() + BitConverter.ToString(array2));
                        }
                        byte[] array3;
                        // The family byte is read with the same layout as SocketAddressConverter:
                        // 2 means IPv4 at offset 4, and 30 means IPv6 at offset 8.
                        if (array2[1] == 2)
                        {
                            array3 = new byte[4];
                            Buffer.BlockCopy(array2, 4, array3, 0, 4);
                        }
                        else
                        {
                            if (array2[1] != 30)
                            {
                                throw new DnsException(Messages.D() + BitConverter.ToString(array2));
                            }
                            array3 = new byte[16];
                            Buffer.BlockCopy(array2, 8, array3, 0, 16);
                        }
                        array[i] = new IPAddress(array3);
                    }
                    result = array;
                }
            }
            finally
            {
                CFHostHandle.CFHostCancelInfoResolution(this.handle, CFHostHandle.InfoType.Addresses);
            }
            return result;
        }

        /// <summary>
        /// These numeric values are passed straight to CFNetwork and must match its info-type
        /// constants.
        /// </summary>
        private enum InfoType
        {
            Addresses = 0,
            Names = 1,
            Reachability = 2
        }

        /// <summary>
        /// The field order and types must match the native stream error struct layout, because it
        /// is passed by ref to native code.
        /// </summary>
        private struct StreamError
        {
            public nint Domain;
            public int ErrorCode;
        }
    }
}
