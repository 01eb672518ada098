using AppKit;
using Foundation;

namespace e
{
    public static class PostUpdateAction
    {
        /// <summary>
        /// Relaunches the replaced bundle and quits this instance.
        /// </summary>
        public static void Relaunch()
        {
            NSWorkspace.SharedWorkspace.OpenUrl(NSUrl.CreateFileUrl(NSBundle.MainBundle.BundlePath, true, null));
            NSApplication.SharedApplication.Terminate(null);
        }
    }
}
