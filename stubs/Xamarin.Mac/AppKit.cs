// Stand-in for Xamarin.Mac's AppKit: the application and its run loop, windows, views and alerts as
// plain objects. Nothing is drawn: each window shown or closed and each alert writes one line to the
// console, so a run shows what a screen would. An alert is answered with its first button unless
// NSAlert.NextResponse says otherwise.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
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

        /// <summary>
        /// Does nothing here, unlike Xamarin.Mac, where it must run first to set up the native
        /// runtime.
        /// </summary>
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

        /// <summary>
        /// Always 1440x900 at the origin here, whereas AppKit reports the frame of the real main
        /// display.
        /// </summary>
        public CGRect Frame { get; } = new CGRect(0, 0, 1440, 900);
    }

    public class NSResponder : NSObject
    {
    }

    [Flags]
    public enum NSViewResizingMask
    {
        NotSizable = 0,
        MinXMargin = 1,
        WidthSizable = 2,
        MaxXMargin = 4,
    }

    public class NSView : NSResponder
    {
        private bool wantsLayer;

        public CGRect Frame { get; set; }
        public List<NSView> Subviews { get; } = new List<NSView>();
        public bool AutoresizesSubviews { get; set; } = true;
        public NSViewResizingMask AutoresizingMask { get; set; }
        public virtual bool IsFlipped => false;
        public CoreAnimation.CALayer Layer { get; set; }

        public bool WantsLayer
        {
            get => this.wantsLayer;
            set { this.wantsLayer = value; this.Layer ??= value ? new CoreAnimation.CALayer() : null; }
        }

        public void AddSubview(NSView aView)
        {
            this.Subviews.Add(aView);
        }

        public virtual void ViewDidChangeEffectiveAppearance()
        {
        }
    }

    public class NSControl : NSView
    {
        public virtual bool SendAction(ObjCRuntime.Selector theAction, NSObject theTarget)
        {
            // Sends nothing and returns false, unlike AppKit, which sends the action to its target
            // and returns true when delivered. So PerformClick here reaches only a subclass that
            // overrides this.
            return false;
        }

        /// <summary>
        /// As a click does: the control sends its action.
        /// </summary>
        public void PerformClick(NSObject sender)
        {
            this.SendAction(new ObjCRuntime.Selector("performClick:"), sender);
        }
    }

    public enum NSSegmentStyle
    {
        Automatic = 0,
        SmallSquare = 6,
    }

    /// <summary>
    /// Segments with labels, images, menus and selection; a label's width is 7 points a character.
    /// </summary>
    public class NSSegmentedControl : NSControl
    {
        private readonly Dictionary<nint, (string Label, NSImage Image, NSMenu Menu, bool Selected)> segments = new Dictionary<nint, (string, NSImage, NSMenu, bool)>();

        public nint SegmentCount { get; set; }
        public NSSegmentStyle SegmentStyle { get; set; }

        public nint SelectedSegment
        {
            get { foreach (var segment in this.segments) if (segment.Value.Selected) return segment.Key; return -1; }
            set => this.SetSelected(true, value);
        }

        private (string Label, NSImage Image, NSMenu Menu, bool Selected) Segment(nint segment) => this.segments.TryGetValue(segment, out var value) ? value : default;

        public void SetLabel(string label, nint segment) { this.segments[segment] = this.Segment(segment) with { Label = label }; }
        public string GetLabel(nint segment) => this.Segment(segment).Label;
        public void SetImage(NSImage image, nint segment) { this.segments[segment] = this.Segment(segment) with { Image = image }; }
        public void SetMenu(NSMenu menu, nint segment) { this.segments[segment] = this.Segment(segment) with { Menu = menu }; }
        public NSMenu GetMenu(nint segment) => this.Segment(segment).Menu;
        public void SetSelected(bool selected, nint segment) { this.segments[segment] = this.Segment(segment) with { Selected = selected }; }

        public CGSize SizeThatFits(CGSize size)
        {
            nfloat width = 0;
            foreach (var segment in this.segments.Values) width += (segment.Label?.Length ?? 0) * 7 + (segment.Image != null ? 16 : 0) + 12;
            return new CGSize(width, size.Height);
        }
    }

    public class NSColor : NSObject
    {
        private NSColor(nfloat red, nfloat green, nfloat blue)
        {
            this.CGColor = new CGColor(red, green, blue);
        }

        public static NSColor Black { get; } = new NSColor(0, 0, 0);
        /// <summary>
        /// Clear is opaque black here, since CGColor sets alpha to 1, unlike AppKit, where the
        /// clear color is fully transparent.
        /// </summary>
        public static NSColor Clear { get; } = new NSColor(0, 0, 0);
        public static NSColor ControlAccentColor { get; } = new NSColor(0, 0.48f, 1);
        public CGColor CGColor { get; }
    }

    public class NSImage : NSObject
    {
        public NSImage(byte[] data)
        {
            this.Data = data;
        }

        public byte[] Data { get; }
    }

    public class NSMenuItem : NSObject
    {
        public NSMenuItem(string title)
        {
            this.Title = title;
        }

        public string Title { get; set; }

        public event EventHandler Activated;

        internal void Activate()
        {
            this.Activated?.Invoke(this, EventArgs.Empty);
        }
    }

    public class NSMenu : NSObject
    {
        public bool AutoEnablesItems { get; set; } = true;
        public List<NSMenuItem> Items { get; } = new List<NSMenuItem>();

        /// <summary>
        /// As choosing the item does.
        /// </summary>
        public void PerformActionForItem(nint index)
        {
            this.Items[(int)index].Activate();
        }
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
            // The frame is set to the content rect and the backing store, deferral and screen are
            // ignored. In AppKit a titled window's frame is taller than its content rect by the
            // title bar.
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

        /// <summary>
        /// The message of the last alert shown, as the user read it.
        /// </summary>
        public static string LastMessageText { get; private set; }

        public string MessageText { get; set; }
        public NSAlertStyle AlertStyle { get; set; }

        /// <summary>
        /// The title is dropped, unlike AppKit, which adds a button. RunModal here answers with
        /// NextResponse whatever buttons were added.
        /// </summary>
        public void AddButton(string title)
        {
        }

        public nint RunModal()
        {
            int response = NextResponse ?? FirstButtonReturn;
            NextResponse = null;
            LastMessageText = this.MessageText;
            Console.WriteLine($"[screen] alert ({this.AlertStyle}): {this.MessageText} -> button {response - FirstButtonReturn + 1}");
            return response;
        }
    }
}
