/*
 * Keeps a locked list of the dialogs shown through Show, and enforcement acts only on the visible
 * ones. A dialog that is merely hidden or closed elsewhere stays listed until CloseAll empties the
 * list.
 */
using System.Collections.Generic;
using System.Linq;
using AppKit;

namespace PingPlotter.Mac
{
    /// <summary>
    /// App-modal dialogs: while one is shown, the trace windows send the user back to it.
    /// </summary>
    public static class BetterModalController
    {
        private static readonly List<NSWindow> modals = new List<NSWindow>();

        public static bool IsModalityEnforced
        {
            get { lock (modals) return modals.Any(modal => modal.IsVisible); }
        }

        public static void Show(NSWindow modal)
        {
            lock (modals) modals.Add(modal);
            modal.MakeKeyAndOrderFront(null);
        }

        public static void EnforceOrdering()
        {
            lock (modals) foreach (NSWindow modal in modals.Where(modal => modal.IsVisible)) modal.MakeKeyAndOrderFront(null);
        }

        public static void CloseAll()
        {
            NSWindow[] open;
            lock (modals)
            {
                // The list is copied and cleared under the lock and the windows are closed outside
                // it. This keeps close handlers that call back into this class from changing the
                // list being looped over.
                open = modals.ToArray();
                modals.Clear();
            }
            foreach (NSWindow modal in open) modal.Close();
        }
    }
}
