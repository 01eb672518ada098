using AppKit;

namespace App.Licensing
{
    public static class MainClass
    {
        /// <summary>
        /// What AppKit does for a macOS app: the shared application, its delegate, the run loop.
        /// </summary>
        public static void Main(string[] args)
        {
            NSApplication.Init();
            NSApplication.SharedApplication.Delegate = new AppDelegate();
            NSApplication.Main(args);
        }
    }
}
