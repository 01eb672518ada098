// Stand-in for Xamarin.Mac's Foundation: objects that run code on the main thread, notifications,
// and attributed strings measured with their font.
using System;
using CoreGraphics;
using CoreText;

namespace Foundation
{
    public class NSObject : IDisposable
    {
        public void InvokeOnMainThread(Action action)
        {
            AppKit.NSApplication.Invoke(action);
        }

        public virtual void Dispose()
        {
        }
    }

    public class NSNotification : NSObject
    {
    }

    public class NSAttributedString
    {
        public NSAttributedString(string str, CTStringAttributes attributes)
        {
            this.Value = str;
            this.Attributes = attributes;
        }

        internal string Value { get; }

        internal CTStringAttributes Attributes { get; }

        public CGSize Size => new CGSize(this.Attributes.Font.Advance(this.Value), this.Attributes.Font.AscentMetric + this.Attributes.Font.DescentMetric);
    }
}
