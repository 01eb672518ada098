using AppKit;
using Foundation;

namespace PingPlotter.Mac
{
    /// <summary>
    /// The prompt that offers a new version (or tells of the trial), answered as it is made: its
    /// first button opens the product page when one is known, the other closes it.
    /// </summary>
    public class NewVersionModalController
    {
        public NewVersionModalController(string message, string productPageUrl, PlatformSettings settings, bool isExpired)
        {
            NSAlert alert = new NSAlert { MessageText = message, AlertStyle = NSAlertStyle.Informational };
            if (productPageUrl != null) alert.AddButton(LocalizationResources.Strings.ProductPageButton);
            alert.AddButton(LocalizationResources.Strings.DialogOkayButton);
            if (alert.RunModal() == NSAlert.FirstButtonReturn && productPageUrl != null) NSWorkspace.SharedWorkspace.OpenUrl(new NSUrl(productPageUrl));
        }
    }
}
