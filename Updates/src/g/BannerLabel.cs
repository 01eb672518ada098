using AppKit;
using CoreGraphics;

namespace g
{
    /// <summary>
    /// A one-line text label, 17 points tall.
    /// </summary>
    public class BannerLabel : NSView
    {
        public BannerLabel(string text)
        {
            this.Value = text;
            this.Frame = new CGRect(0, 0, 0, 17);
        }

        public string Value { get; set; }
    }
}
