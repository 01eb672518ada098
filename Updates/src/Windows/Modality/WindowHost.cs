/*
 * Pairs an NSWindow with a content view made for each host and installed as the window's content
 * at construction. Close shuts the window, then passes this host to the single stored callback;
 * closing the window any other way skips that callback.
 */
using System;
using AppKit;

namespace Windows.Modality
{
    /// <summary>
    /// A window of the app with its content.
    /// </summary>
    public class WindowHost
    {
        private readonly NSWindow window;
        private readonly PingPlotter.Mac.BaseTraceWindowContentView content = new PingPlotter.Mac.BaseTraceWindowContentView();
        private Action<WindowHost> closed;

        protected WindowHost(NSWindow window)
        {
            this.window = window;
            window.ContentView = this.content;
        }

        public PingPlotter.Mac.BaseTraceWindowContentView GetContent()
        {
            return this.content;
        }

        public void SetClosedCallback(Action<WindowHost> callback)
        {
            this.closed = callback;
        }

        public void Close()
        {
            this.window.Close();
            this.closed?.Invoke(this);
        }
    }
}
