using AppKit;
using CoreGraphics;

namespace PingPlotter.Mac
{
    /// <summary>
    /// The modal that offers a new version (or tells of the trial), shown as it is made.
    /// </summary>
    public class NewVersionModalController
    {
        public NewVersionModalController(string message, string productPageUrl, PlatformSettings settings, bool isExpired)
        {
            this.ProductPageUrl = productPageUrl;
            this.IsExpired = isExpired;
            this.Window = new NSWindow(new CGRect(0, 0, 480, 240), NSWindowStyle.Titled, NSBackingStore.Buffered, false, NSScreen.MainScreen) { Title = message };
            BetterModalController.Show(this.Window);
        }

        public NSWindow Window { get; }

        public string ProductPageUrl { get; }

        public bool IsExpired { get; }
    }
}
