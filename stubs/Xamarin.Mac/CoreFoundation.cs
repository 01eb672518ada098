// Stand-in for Xamarin.Mac's CoreFoundation.CFString: a real CoreFoundation string made and read
// through the CoreFoundation library at its macOS path (the native stand-in on this machine).
using System;
using System.Runtime.InteropServices;
using ObjCRuntime;

namespace CoreFoundation
{
    public class CFString : INativeObject, IDisposable
    {
        [DllImport(Constants.CoreFoundationLibrary, CharSet = CharSet.Unicode)]
        private static extern IntPtr CFStringCreateWithCharacters(IntPtr allocator, string chars, nint length);
        [DllImport(Constants.CoreFoundationLibrary)]
        private static extern nint CFStringGetLength(IntPtr handle);
        [DllImport(Constants.CoreFoundationLibrary, CharSet = CharSet.Unicode)]
        private static extern void CFStringGetCharacters(IntPtr handle, CFRange range, [Out] char[] buffer);
        [DllImport(Constants.CoreFoundationLibrary)]
        private static extern IntPtr CFRetain(IntPtr handle);
        [DllImport(Constants.CoreFoundationLibrary)]
        private static extern void CFRelease(IntPtr handle);

        private struct CFRange
        {
            public nint Location;
            public nint Length;
        }

        public CFString(string str)
        {
            this.Handle = CFStringCreateWithCharacters(IntPtr.Zero, str, str.Length);
        }

        /// <summary>
        /// Retains the handle, which stays the caller's.
        /// </summary>
        public CFString(IntPtr handle)
        {
            this.Handle = CFRetain(handle);
        }

        ~CFString()
        {
            this.Dispose();
        }

        public IntPtr Handle { get; private set; }

        public void Dispose()
        {
            if (this.Handle != IntPtr.Zero) CFRelease(this.Handle);
            this.Handle = IntPtr.Zero;
            GC.SuppressFinalize(this);
        }

        public static implicit operator string(CFString value)
        {
            char[] buffer = new char[CFStringGetLength(value.Handle)];
            CFStringGetCharacters(value.Handle, new CFRange { Length = buffer.Length }, buffer);
            return new string(buffer);
        }
    }
}
