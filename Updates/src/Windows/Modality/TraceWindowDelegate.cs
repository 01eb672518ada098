/*
 * Runs a stored callback when its window will close; a later SetClosingCallback replaces it, and
 * with none set nothing runs.
 */
using System;
using AppKit;
using Foundation;

namespace Windows.Modality
{
    public class TraceWindowDelegate : NSWindowDelegate
    {
        private Action closing;

        public void SetClosingCallback(Action callback)
        {
            this.closing = callback;
        }

        public override void WillClose(NSNotification notification)
        {
            this.closing?.Invoke();
        }
    }
}
