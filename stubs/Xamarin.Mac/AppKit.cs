// Stand-in for Xamarin.Mac's AppKit: the application and its run loop, windows, views and alerts as
// plain objects. Nothing is drawn: each window shown or closed and each alert writes one line to the
// console, so a run shows what a screen would. An alert is answered with its first button unless
// NSAlert.NextResponse says otherwise.
using System;
using System.Collections.Concurrent;
using System.Threading;
using CoreGraphics;
using Foundation;

namespace AppKit
{
    public class NSApplicationDelegate : NSObject
    {
        public virtual void DidFinishLaunching(NSNotification notification)
        {
        }
    }

    public class NSApplication : NSObject
    {
        private static readonly BlockingCollection<Action> RunLoop = new BlockingCollection<Action>();
        private static Thread mainThread;

        public static NSApplication SharedApplication { get; } = new NSApplication();

        public NSApplicationDelegate Delegate { get; set; }

        public NSWindow KeyWindow { get; internal set; }

        public static void Init()
        {
        }

        /// <summary>
        /// Makes this thread the main thread, launches the delegate and runs the loop until Terminate.
        /// </summary>
        public static void Main(string[] args)
        {
            mainThread = Thread.CurrentThread;
            SharedApplication.Delegate?.DidFinishLaunching(new NSNotification());
            foreach (Action action in RunLoop.GetConsumingEnumerable()) action();
        }

        public void Terminate(NSObject sender)
        {
            RunLoop.CompleteAdding();
        }

        /// <summary>
        /// Runs the action on the main thread and waits for it; inline when there is no run loop.
        /// </summary>
        internal static void Invoke(Action action)
        {
            if (mainThread == null || mainThread == Thread.CurrentThread || RunLoop.IsAddingCompleted)
            {
                action();
                return;
            }
            using (ManualResetEventSlim done = new ManualResetEventSlim())
            {
                RunLoop.Add(() => { try { action(); } finally { done.Set(); } });
                done.Wait();
            }
        }
    }

    [Flags]
    public enum NSWindowStyle
    {
        Borderless = 0,
        Titled = 1,
        Closable = 2,
        Miniaturizable = 4,
        Resizable = 8,
    }

    public enum NSBackingStore
    {
        Buffered = 2,
    }

    public class NSScreen : NSObject
    {
        public static NSScreen MainScreen { get; } = new NSScreen();

        public CGRect Frame { get; } = new CGRect(0, 0, 1440, 900);
    }

    public class NSResponder : NSObject
    {
    }

    public class NSView : NSResponder
    {
        public CGRect Frame { get; set; }
    }

    public class NSViewController : NSResponder
    {
        public NSView View { get; set; }
    }

    public class NSWindowDelegate : NSObject
    {
        public virtual void WillClose(NSNotification notification)
        {
        }
    }

    public class NSWindow : NSResponder
    {
        public NSWindow(CGRect contentRect, NSWindowStyle aStyle, NSBackingStore bufferingType, bool deferCreation, NSScreen screen)
        {
            this.Frame = contentRect;
            this.StyleMask = aStyle;
        }

        public string Title { get; set; } = "";
        public CGRect Frame { get; set; }
        public NSWindowStyle StyleMask { get; }
        public bool AutorecalculatesKeyViewLoop { get; set; }
        public bool IsVisible { get; private set; }
        public bool IsKeyWindow => NSApplication.SharedApplication.KeyWindow == this;
        public virtual NSView ContentView { get; set; }
        public virtual NSViewController ContentViewController { get; set; }
        public NSWindowDelegate Delegate { get; set; }
        public virtual bool CanBecomeKeyWindow => true;
        public virtual bool CanBecomeMainWindow => true;

        public virtual void BecomeKeyWindow()
        {
            NSApplication.SharedApplication.KeyWindow = this;
        }

        public void MakeKeyAndOrderFront(NSObject sender)
        {
            if (!this.IsVisible) Console.WriteLine($"[screen] window shown: {this.GetType().Name} \"{this.Title}\" at {(double)this.Frame.X},{(double)this.Frame.Y} {(double)this.Frame.Width}x{(double)this.Frame.Height}");
            this.IsVisible = true;
            if (this.CanBecomeKeyWindow) this.BecomeKeyWindow();
        }

        public void SetFrame(CGRect frame, bool display)
        {
            this.Frame = frame;
        }

        public void Close()
        {
            if (!this.IsVisible) return;
            this.Delegate?.WillClose(new NSNotification());
            this.IsVisible = false;
            if (this.IsKeyWindow) NSApplication.SharedApplication.KeyWindow = null;
            Console.WriteLine($"[screen] window closed: {this.GetType().Name} \"{this.Title}\"");
        }
    }

    /// <summary>
    /// Opening a URL writes a line and keeps the URL, as a browser or Finder would get it.
    /// </summary>
    public class NSWorkspace : NSObject
    {
        public static NSWorkspace SharedWorkspace { get; } = new NSWorkspace();

        public ConcurrentQueue<string> Opened { get; } = new ConcurrentQueue<string>();

        public bool OpenUrl(NSUrl url)
        {
            this.Opened.Enqueue(url.AbsoluteString);
            Console.WriteLine($"[screen] open: {url.AbsoluteString}");
            return true;
        }
    }

    public enum NSAlertStyle
    {
        Warning,
        Informational,
        Critical,
    }

    public class NSAlert : NSObject
    {
        public const int FirstButtonReturn = 1000;

        /// <summary>
        /// The answer the next alert gets, as if a user clicked; the first button when unset.
        /// </summary>
        public static int? NextResponse { get; set; }

        public string MessageText { get; set; }
        public NSAlertStyle AlertStyle { get; set; }

        public void AddButton(string title)
        {
        }

        public nint RunModal()
        {
            int response = NextResponse ?? FirstButtonReturn;
            NextResponse = null;
            Console.WriteLine($"[screen] alert ({this.AlertStyle}): {this.MessageText} -> button {response - FirstButtonReturn + 1}");
            return response;
        }
    }
}
