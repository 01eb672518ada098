/*
 * Drives the app delegate's window management against one shared collector service. It covers
 * launch, trace windows in free and licensed modes, summary windows, finding collectors by
 * address, and focus returning to an open modal. The static constructor builds the service in a
 * temporary folder and installs the delegate once for the class. Each test's constructor closes
 * every open window and resets the licence to Free, so every test starts with no windows. Sessions
 * made here stay in the shared service, so tests close the ones they start and use distinct
 * addresses where a lookup depends on it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using App.Licensing;
using AppKit;
using AlertLogs;
using Seldevel.Controller;
using Seldevel.Licensing;
using Updates;
using Windows.Modality;
using Xunit;

namespace Seldevel.Tests
{
    // The app keeps its windows and services in statics, as AppKit does: these tests run one at a time.
    [CollectionDefinition("app", DisableParallelization = true)]
    public class AppCollection
    {
    }

    [Collection("app")]
    public class AppTests
    {
        private static readonly CollectorService Service;

        static AppTests()
        {
            // A static constructor cannot await, so Wait blocks until initialization finishes;
            // Instance is only read after that.
            CollectorService.InitializeAsync(Directory.CreateTempSubdirectory().FullName).Wait();
            Service = CollectorService.Instance;
            NSApplication.SharedApplication.Delegate = new AppDelegate();
        }

        public AppTests()
        {
            // The window list is copied first so that closing windows cannot change the sequence
            // being walked.
            foreach (WindowHost window in AppDelegate.GetWindows().ToList()) window.Close();
            // One test switches to Standard mode; without this reset, later tests would start in
            // that mode.
            AppDelegate.licenseStatus = new LicenseStatus(LicenseStatusMode.Free);
        }

        [Fact]
        public async Task LaunchShowsOneTraceWindowThatIsReused()
        {
            // The launch also starts the automatic update check; the update tests run their own.
            AppDelegate.Settings.NotifyVersionMethod = PingPlotter.Mac.NotifyVersionMethod.Never;
            // Launch is simulated by calling the delegate directly with no notification.
            NSApplication.SharedApplication.Delegate.DidFinishLaunching(null);
            ITraceWindow first = Assert.Single(AppDelegate.GetTraceWindows());
            Assert.True(first.Window.IsVisible && first.Window.IsKeyWindow);
            // When a trace window already exists, ShowFirstTraceWindowAsync returns it instead of
            // opening another.
            Assert.Same(first, await AppDelegate.ShowFirstTraceWindowAsync());
            Assert.Single(AppDelegate.GetWindows());
        }

        [Fact]
        public async Task SessionWindowTracesWhenAskedAndFreeModeKeepsOneTraceWindow()
        {
            await AppDelegate.OpenTraceWindowAsync();
            Collector session = await Service.CreateSessionAsync("127.0.0.1", IPAddress.Loopback, TimeSpan.FromMilliseconds(100));
            // The session is paused here, yet after ShowTraceWindowAsync with true as its third
            // argument it is Running; the 100 ms interval makes new frames arrive quickly.
            await session.PauseAsync();

            // The second trace window asks to close the first, and the answer is yes.
            ITraceWindow window = await AppDelegate.ShowTraceWindowAsync(session.GetID(), null, true);
            Assert.Same(window, Assert.Single(AppDelegate.GetTraceWindows()));
            Assert.Equal(("127.0.0.1", session.GetID()), (window.Window.Title, window.ViewModel.GetSessionId()));
            Assert.Equal(CollectorStatus.Running, session.Status);
            int frames = session.GetData().GetSeries().Count;
            // SpinUntil gives up quietly after ten seconds, so if fewer than two new frames
            // arrived, the next assertion is what fails.
            SpinWait.SpinUntil(() => session.GetData().GetSeries().Count > frames + 1, TimeSpan.FromSeconds(10));
            Assert.True(session.GetData().GetSeries().Count > frames + 1);
            // Asking again for the same session returns the open window without a prompt.
            Assert.Same(window, await AppDelegate.ShowTraceWindowAsync(session.GetID()));

            // Declined, nothing changes; with a mode that needs a licence, no window opens at all.
            NSAlert.NextResponse = NSAlert.FirstButtonReturn + 1;
            Assert.Null(await AppDelegate.OpenTraceWindowAsync());
            Assert.Same(window, Assert.Single(AppDelegate.GetTraceWindows()));
            AppDelegate.licenseStatus = new LicenseStatus(LicenseStatusMode.Standard);
            Assert.Null(await AppDelegate.OpenTraceWindowAsync());
            // The session is closed so it does not keep tracing in the shared service during later
            // tests.
            await window.ViewModel.CloseSessionAsync(true);
            Assert.Equal(CollectorStatus.Closed, session.Status);
        }

        [Fact]
        public async Task SummaryWindowsOpenForKnownSummariesAndCollectorsAreFoundByAddress()
        {
            Collector session = await Service.CreateSessionAsync("localhost", IPAddress.Parse("127.0.0.2"), TimeSpan.FromSeconds(30));
            Summary summary = Service.CreateSummary(session.GetID());
            ISummaryWindow window = await AppDelegate.ShowSummaryWindowAsync(summary.GetUniqueID());
            Assert.Equal(summary.GetUniqueID(), window.ViewModel.GetSummaryId());
            // Summary windows are reused per summary ID, and an unknown ID yields null rather than
            // an error.
            Assert.Same(window, await AppDelegate.ShowSummaryWindowAsync(summary.GetUniqueID()));
            Assert.Null(await AppDelegate.ShowSummaryWindowAsync("no-such-summary"));
            await window.WaitForLoadAsync(10, 50);

            ISummaryWindow second = await AppDelegate.ShowSummaryWindowAsync(Service.CreateSummary(session.GetID()).GetUniqueID());
            await second.WaitForLoadAsync(10, 50);

            ITraceWindow traceWindow = await AppDelegate.OpenTraceWindowAsync();
            await traceWindow.AttachCollectorAsync(session);
            List<WindowHost> matched = new List<WindowHost>();
            Assert.Same(session, await AppDelegate.FindCollectorAsync(matched, "127.0.0.2"));
            // FindCollectorAsync fills the list with every window showing the matched collector:
            // the trace window first, then both summary windows in the order they opened.
            Assert.Equal(new WindowHost[] { traceWindow, window, second }, matched);
            Assert.Null(await AppDelegate.FindCollectorAsync(new List<WindowHost>(), "127.0.0.9"));
            await session.CloseAsync(false);
        }

        [Fact]
        public async Task TraceWindowsSendTheUserBackToAnOpenModal()
        {
            ITraceWindow window = await AppDelegate.OpenTraceWindowAsync();
            NSWindow modal = new NSWindow(default, NSWindowStyle.Titled, NSBackingStore.Buffered, false, null);
            PingPlotter.Mac.BetterModalController.Show(modal);
            window.Window.MakeKeyAndOrderFront(null);
            // While a modal is shown, bringing the trace window forward hands key status to the
            // modal instead.
            Assert.True(modal.IsKeyWindow);
            modal.Close();
            // Once the modal is closed, the trace window can become key again.
            window.Window.MakeKeyAndOrderFront(null);
            Assert.True(window.Window.IsKeyWindow);
        }
    }
}
