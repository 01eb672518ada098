// Stand-in for Xamarin.Mac's ObjCRuntime: native object handles and library paths.
using System;

namespace ObjCRuntime
{
    public interface INativeObject
    {
        IntPtr Handle { get; }
    }

    public class Selector
    {
        public Selector(string name)
        {
            this.Name = name;
        }

        public string Name { get; }
    }

    public static class Constants
    {
        public const string CoreFoundationLibrary = "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";
    }
}

namespace System
{
    public static class NMath
    {
        public static nfloat Abs(nfloat value)
        {
            return value < 0 ? -value : value;
        }
    }
}
