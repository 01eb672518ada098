/*
 * Builds a 30-point banner strip with a message label and a two-segment control pinned to its
 * right edge. Segment 0 opens the renewal page in the default browser. Segment 1 pops up a menu
 * whose one item runs the banner's hide callbacks. RenewSegmentedControl and the banner each keep
 * a multicast Action that is updated through a lock-free compare-and-swap loop.
 * HideNotificationMenu supplies the menu item the banner subscribes to.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http.Headers;

using AppKit;
using Foundation;

using Updates;

#pragma warning disable CA1416

namespace Updates {
	/// <summary>
	/// Segmented control whose segments act as momentary buttons instead of keeping a selection.
	/// </summary>
	public class RenewSegmentedControl: NSSegmentedControl {
		System.Action segmentClicked;

		/// <summary>
		/// Adds a handler without a lock: it combines against a snapshot and swaps only if the
		/// field still holds that snapshot. If another thread changed the field meanwhile,
		/// CompareExchange returns the newer value and the loop retries with it.
		/// </summary>
		public void AddSegmentHandler(System.Action handler) {
			System.Action action = segmentClicked, initial;
			do {
				initial = action;
				var newVal = (System.Action)System.Delegate.Combine(initial, handler);
				action = System.Threading.Interlocked.CompareExchange(ref segmentClicked, newVal, initial);
			} while (action != initial);
		}
		/// <summary>
		/// Same compare-and-swap loop as AddSegmentHandler; Delegate.Remove drops the last
		/// occurrence of the handler and leaves the delegate unchanged if it was never added.
		/// </summary>
		public void RemoveSegmentHandler(System.Action handler) {
			System.Action action = segmentClicked, initial;
			do {
				initial = action;
				var newVal = (System.Action)System.Delegate.Remove(initial, handler);
				action = System.Threading.Interlocked.CompareExchange(ref segmentClicked, newVal, initial);
			} while (action != initial);
		}

		/// <summary>
		/// Handlers fire only when segment 0 ends up selected, since segment 1 carries a menu
		/// instead. Both segments are then deselected so each click counts as a fresh press, and
		/// false is returned to AppKit.
		/// </summary>
		public override bool SendAction(ObjCRuntime.Selector sel, NSObject anObject) {
			if (SelectedSegment == 0) {
				segmentClicked(); 
			}
			SetSelected(false, 0); SetSelected(false, 1);
			return false;
		}
	}
}
namespace Menus {
	/// <summary>
	/// Menu holding one notification item; the same item instance serves every rebuild, so handlers
	/// attached to its Activated event survive rebuilds.
	/// </summary>
	public class HideNotificationMenu : g.MenuHost {
		Windows.Modality.NotificationMenuItem notificationItem = new Windows.Modality.NotificationMenuItem(LocalizationResources.Strings.MaintenanceMenuHideNotification);
		public HideNotificationMenu() {
			// Turns off AppKit's automatic enabling, so the item's enabled state stays as set
			// instead of being recalculated through menu validation.
			GetMenu().AutoEnablesItems = false;
		}

		public Windows.Modality.NotificationMenuItem GetNotificationItem() {
			return notificationItem;
		}

		protected override void RebuildMenu() {
			SetItems(new Windows.Modality.NotificationMenuItem[] { GetNotificationItem() });
		}
	}
}
namespace Updates {
	public class RenewBannerView : AppKit.NSView {
		/// <summary>
		/// A flipped view puts the origin at the top-left, so the y offsets below count down from
		/// the banner's top edge.
		/// </summary>
		public override bool IsFlipped { get { return true; } }
		public const float BannerHeight = 30.0f;

		System.Action hideClicked;
		Menus.HideNotificationMenu hideNotificationMenu;
		RenewSegmentedControl renewButton;
		g.BannerLabel messageLabel;

		public RenewBannerView() {
			WantsLayer = true;
			Layer.BackgroundColor = NSColor.Clear.CGColor;
			Layer.BorderWidth = 1;
			Layer.BorderColor = NSColor.Black.CGColor;
            // ControlAccentColor is requested only on macOS 10.14 or later; older systems keep the
            // black border set just above.
            if (NSProcessInfo.ProcessInfo.IsOperatingSystemAtLeastVersion(new NSOperatingSystemVersion(10, 14, 0))) {
				Layer.BorderColor = NSColor.ControlAccentColor.CGColor;
			}

			messageLabel = new g.BannerLabel(Resources.StringTable.EmptyText());
			// Centres the label vertically: a label 16 points tall gets y = (30 - 16) / 2 = 7.
			// Width starts at 0 and grows with the banner through WidthSizable.
			messageLabel.Frame = new CoreGraphics.CGRect(0, (BannerHeight - messageLabel.Frame.Height) / 2, 0, messageLabel.Frame.Height);
			messageLabel.AutoresizingMask = AppKit.NSViewResizingMask.WidthSizable | NSViewResizingMask.MaxXMargin;
			AddSubview(messageLabel);

			hideNotificationMenu = new Menus.HideNotificationMenu();

			renewButton = new RenewSegmentedControl();
			renewButton.SegmentCount = 2;
			// Segment 0 carries the text label and click handler; segment 1 gets the arrow image
			// and the hide menu.
			renewButton.AddSegmentHandler(OnRenewClicked);
			renewButton.SegmentStyle = NSSegmentStyle.SmallSquare;
			renewButton.SetImage(App.Licensing.AppDelegate.LoadImage(Resources.StringTable.MenuArrowImageName()), 1);
			renewButton.SetMenu(hideNotificationMenu.GetMenu(), 1);
			// Must follow SegmentCount = 2, because SetButtonLabel writes segment 0's label and
			// sizes the control from it.
			SetButtonLabel(LocalizationResources.Strings.MaintenanceMenuRenewNow);
			AddSubview(renewButton);
			// Subscribed once here; the menu keeps returning this same item, so the subscription
			// lasts as long as the banner.
			hideNotificationMenu.GetNotificationItem().Activated += OnHideNotificationActivated;
		}

		/// <summary>
		/// Registers callbacks that run when the hide item is chosen, using the same lock-free loop
		/// as RenewSegmentedControl.
		/// </summary>
		public void AddClickHandler(System.Action handler) {
			System.Action action = hideClicked, initial;
			do {
				initial = action;
				var newVal = (System.Action)System.Delegate.Combine(initial, handler);
				action = System.Threading.Interlocked.CompareExchange(ref hideClicked, newVal, initial);
			} while (action != initial);
		}
		public void RemoveClickHandler(System.Action handler) {
			System.Action action = hideClicked, initial;
			do {
				initial = action;
				var newVal = (System.Action)System.Delegate.Remove(initial, handler);
				action = System.Threading.Interlocked.CompareExchange(ref hideClicked, newVal, initial);
			} while (action != initial);
		}
		public string GetMessage() { return messageLabel.Value; }
		public void SetMessage(string message) { messageLabel.Value = message; }
		public string GetButtonLabel() { return renewButton.GetLabel(0); }
		/// <summary>
		/// Relabels segment 0 and refits the control 3 points in from the right edge: with a
		/// 500-point banner and an ideal width of 120, x = 500 - 120 - 3 = 377. The position uses
		/// the banner's current width, and MinXMargin then keeps the right-hand gap fixed as the
		/// banner resizes.
		/// </summary>
		public void SetButtonLabel(string label) {
			renewButton.SetLabel(label, 0);
			var idealWidth = renewButton.SizeThatFits(new CoreGraphics.CGSize(200, 22)).Width;
			renewButton.Frame = new CoreGraphics.CGRect(Frame.Width - idealWidth - 3, 3, idealWidth, 25);
			renewButton.AutoresizingMask = NSViewResizingMask.MinXMargin;
			renewButton.AutoresizesSubviews = false;
		}
		void OpenRenewPage() {
			NSWorkspace.SharedWorkspace.OpenUrl(new NSUrl(Resources.StringTable.RenewUrl()));
		}
		void OnRenewClicked() {
			OpenRenewPage();
		}
		void OnHideNotificationActivated(object sender, EventArgs args) {
			hideClicked();
		}
		public override void ViewDidChangeEffectiveAppearance() {
			// Set again because the layer's colours are not refreshed automatically when the
			// appearance changes.
			Layer.BackgroundColor = NSColor.Clear.CGColor;
			if (NSProcessInfo.ProcessInfo.IsOperatingSystemAtLeastVersion(new NSOperatingSystemVersion(10, 14, 0))) {
				Layer.BorderColor = NSColor.ControlAccentColor.CGColor;
			}
			base.ViewDidChangeEffectiveAppearance();
		}
	}
}
#pragma warning restore CA1416
