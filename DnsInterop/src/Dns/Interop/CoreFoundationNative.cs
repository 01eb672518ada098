/*
 * Binds CoreFoundation's reference-counting functions by absolute framework path, so managed code
 * can hold and free CoreFoundation object handles.
 */
using System;
using System.Runtime.InteropServices;

namespace Dns.Interop;

public static class CoreFoundationNative
{
    [DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation", EntryPoint = "CFRelease")]
    internal static extern void CFRelease(IntPtr handle);

    /// <summary>
    /// CFRetain returns the handle it was given; each retain needs a matching CFRelease.
    /// </summary>
    [DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation", EntryPoint = "CFRetain")]
    internal static extern IntPtr CFRetain(IntPtr handle);
}
