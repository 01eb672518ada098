/*
 * An AppKit window whose typed properties cast the base content view, view controller and delegate
 * to specific types, and which defers to a shared modal controller for focus. While that
 * controller reports modality as enforced, requests to make this window key or main trigger its
 * ordering step and are refused; once the window does become key, the controller's CloseAll runs.
 */
using System;
using System.Reflection;
using CoreGraphics;
using Foundation;
using AppKit;

namespace Windows.Modality
{
	public class TraceWindow : NSWindow
	{
		[Obfuscation (Exclude=true)]
        public new TraceViewController ContentViewController
		{ 
			get { return (TraceViewController)base.ContentViewController; } 
			// The controller is also stored in a private field, so GetContentController returns
			// the value last set here.
			set { SetContentController(value); base.ContentViewController = value; }
        }
		private TraceViewController contentController;
		public TraceViewController GetContentController() => contentController;
		private void SetContentController(TraceViewController controller) => contentController = controller;

		[Obfuscation (Exclude=true)]
		public new PingPlotter.Mac.BaseTraceWindowContentView ContentView
		{ 
			get { return (PingPlotter.Mac.BaseTraceWindowContentView)base.ContentView; } 
			set { base.ContentView = value; }
		}
		[Obfuscation (Exclude=true)]
		public new TraceWindowDelegate Delegate
		{ 
			get { return (TraceWindowDelegate)base.Delegate; } 
			set { base.Delegate = value; } 
        }
		/// <summary>
		/// The window starts with an empty frame on the main screen, so callers must size it.
		/// </summary>
		public TraceWindow() : base(CGRect.Empty, NSWindowStyle.Titled | NSWindowStyle.Closable | NSWindowStyle.Miniaturizable | NSWindowStyle.Resizable, NSBackingStore.Buffered, false, NSScreen.MainScreen) {
			this.AutorecalculatesKeyViewLoop = true;
		}


		public override void BecomeKeyWindow()
		{
			base.BecomeKeyWindow();
			PingPlotter.Mac.BetterModalController.CloseAll();
		}
		public override bool CanBecomeKeyWindow
		{
			get
			{
				// Each refused request also reapplies the modal controller's window ordering.
				if (PingPlotter.Mac.BetterModalController.IsModalityEnforced) {
					PingPlotter.Mac.BetterModalController.EnforceOrdering();
					return false;
				}
				return true;
			}
		}
		public override bool CanBecomeMainWindow
		{
			get
			{
				if (PingPlotter.Mac.BetterModalController.IsModalityEnforced) {
					PingPlotter.Mac.BetterModalController.EnforceOrdering();
					return false;
				}
				return true;
			}
		}
	}
}
