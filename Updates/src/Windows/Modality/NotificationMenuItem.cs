/*
 * An NSMenuItem subclass that passes its title through and adds nothing.
 */
using AppKit;

namespace Windows.Modality
{
    public class NotificationMenuItem : NSMenuItem
    {
        public NotificationMenuItem(string title) : base(title)
        {
        }
    }
}
