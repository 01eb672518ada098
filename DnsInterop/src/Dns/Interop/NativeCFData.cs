/*
 * Holds one reference to a CoreFoundation CFData object and exposes its length, its byte pointer
 * and a managed copy of its bytes. The constructors either retain a handle the caller passes in or
 * adopt one that a Create call already returned owned. FromBytes and Duplicate create such owned
 * objects. The reference is released once, by Dispose or by the finalizer, after which the handle
 * is zero.
 */
using System;
using System.Runtime.InteropServices;
using CoreFoundation;
using ObjCRuntime;
using System.Net;
using Foundation;

namespace Dns.Interop
{
    class NativeCFData : INativeObject, IDisposable
    {
        internal IntPtr handle;

        [DllImport(Constants.CoreFoundationLibrary)]
        public extern static nint CFDataGetTypeID();
        [DllImport(Constants.CoreFoundationLibrary)]
        private extern static IntPtr CFDataCreateWithBytesNoCopy(IntPtr allocator, IntPtr bytes, nint length, IntPtr bytesDeallocator);
        [DllImport(Constants.CoreFoundationLibrary)]
        private extern static nint CFDataGetLength(IntPtr data);
        [DllImport(Constants.CoreFoundationLibrary)]
        private extern static IntPtr CFDataGetBytePtr(IntPtr data);
        [DllImport(Constants.CoreFoundationLibrary)]
        private extern static IntPtr CFDataCreate(IntPtr allocator, IntPtr bytes, nint length);
        [DllImport(Constants.CoreFoundationLibrary)]
        private extern static IntPtr CFDataCreateCopy(IntPtr allocator, IntPtr data);

        public NativeCFData(IntPtr handle)
            : this(handle, false)
        {
        }

        /// <summary>
        /// تهيئة بيانات CFData الجديدة.
        /// </summary>
        /// <param name="handle">هندل</param>
        public NativeCFData(IntPtr handle, bool owns)
        {
            // Retaining a handle that is not owned gives this wrapper its own reference, so the
            // CFRelease in ReleaseHandle never drops the caller's reference.
            if (!owns)
                CoreFoundationNative.CFRetain(handle);
            this.handle = handle;
        }

        ~NativeCFData()
        {
            this.ReleaseHandle(false);
        }

        public void Dispose()
        {
            this.ReleaseHandle(true);
            GC.SuppressFinalize(this);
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
                return this.handle;
            }
        }

        protected virtual void ReleaseHandle(bool disposing)
        {
            if (this.handle != IntPtr.Zero)
            {
                // Zeroing the handle after the release keeps Dispose followed by finalization from
                // releasing it twice.
                CoreFoundationNative.CFRelease(this.handle);
                this.handle = IntPtr.Zero;
            }
        }

        public nint Length
        {
            get
            {
                // The length is read from the native object on every access rather than cached.
                return NativeCFData.CFDataGetLength(this.handle);
            }
        }

        /// <summary>
        /// يعيد مصفوفة بايت تحتوي على مصفوفة بايت هذه البيانات.
        /// </summary>
        /// <returns>مصفوفة البايت.</returns>
        public byte[] ToByteArray()
        {
            // Copies Length bytes out of the native buffer, so the managed array does not change
            // if the CFData later does; a length of zero yields an empty array.
            byte[] bytes = new byte[this.Length];
            Marshal.Copy(NativeCFData.CFDataGetBytePtr(this.handle), bytes, 0, bytes.Length);
            return bytes;
        }

        /// <summary>
        /// يحصل على مؤشر للبايت في مصفوفة البايت الخاصة بهذه البيانات.
        /// </summary>
        /// <value>
        /// المؤشر.
        /// </value>
        public IntPtr BytePointer
        {
            get
            {
                // The pointer stays valid only while this object still holds its reference.
                return NativeCFData.CFDataGetBytePtr(this.handle);
            }
        }

        public static NativeCFData FromBytes(IntPtr bytes, nint length)
        {
            // CFDataCreate copies the bytes from the pointer and returns an owned reference, so
            // the wrapper is built with owns true and does not retain it again.
            return new NativeCFData(NativeCFData.CFDataCreate(IntPtr.Zero, bytes, length), true);
        }

        public NativeCFData Duplicate()
        {
            // The copy is a separate CFData with its own owned reference, so disposing either
            // wrapper leaves the other usable.
            return new NativeCFData(NativeCFData.CFDataCreateCopy(IntPtr.Zero, this.Handle), true);
        }
    }
}
