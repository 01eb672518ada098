/*
 * Exercises the collector service against its own store folder: creating, pausing, listing,
 * loading and closing sessions, then reopening the same folder to show what persists. It also
 * covers naming targets in the alert log and building a server connection's column layouts. Each
 * test gets a fresh temporary folder, which Dispose deletes, and services are opened and disposed
 * in turn over it to simulate restarts. Live collectors are polled with WaitFrames, and a stub
 * transport lets a test raise connection state changes by hand.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using AlertLogs;
using c;
using MetaUI;
using Remoting;
using Seldevel.Alerts;
using Seldevel.Alerts.Conditions;
using Seldevel.Controller;
using Seldevel.Licensing;
using Seldevel.Persistence;
using Xunit;

namespace Seldevel.Tests
{
    public class CollectorServiceTests : IDisposable
    {
        private readonly string directory = Directory.CreateTempSubdirectory().FullName;

        public void Dispose()
        {
            Directory.Delete(this.directory, true);
        }

        /// <summary>
        /// SpinUntil returns false instead of throwing after ten seconds, so callers assert the
        /// count themselves.
        /// </summary>
        private static void WaitFrames(Collector collector, int count)
        {
            SpinWait.SpinUntil(() => collector.GetData().GetSeries().Count >= count, TimeSpan.FromSeconds(10));
        }

        /// <summary>
        /// The stub does no transport work; it only lets the test fire ConnectionChangedEvent with
        /// a chosen state.
        /// </summary>
        private class Transport : IClientTransport
        {
            public event ConnectionChangedHandler ConnectionChangedEvent;
            public void Raise(ConnectionState state) { this.ConnectionChangedEvent?.Invoke(this, state); }
        }

        [Fact]
        public async Task SessionsAreListedPausedClosedLoadedAndKeptAcrossRestarts()
        {
            string traced, paused, sentinel;
            long frames;
            using (CollectorService service = new CollectorService(this.directory))
            {
                Collector first = await service.CreateSessionAsync("localhost", IPAddress.Loopback, TimeSpan.FromMilliseconds(100));
                Collector second = await service.CreateSessionAsync("127.0.0.1", IPAddress.Loopback, TimeSpan.FromMilliseconds(100));
                // The third session runs in Sentinel mode, so it is listed but, as asserted below,
                // not returned by ID.
                Collector hub = await service.CreateSessionAsync("127.0.0.1", IPAddress.Loopback, TimeSpan.FromSeconds(10), CollectorMode.Sentinel);
                (traced, paused, sentinel) = (first.GetID(), second.GetID(), hub.GetID());
                WaitFrames(first, 3);
                await second.PauseAsync();

                ISessionSnapshot[] sessions = await service.ListSessionsAsync();
                // Listing follows creation order: the traced and Sentinel-mode sessions are
                // Active, and the paused one is Pause.
                Assert.Equal(new[] { SessionState.Active, SessionState.Pause, SessionState.Active }, sessions.Select(session => session.State));
                Assert.Null(await ((IPingServer)service).GetCollectorByIDAsync(sentinel));

                // Loading a live session closes its collector and reads it back from the store.
                Assert.Equal(traced, await service.LoadSessionAsync(traced));
                Assert.Equal(CollectorStatus.Closed, first.Status);
                Collector loaded = (Collector)await ((IPingServer)service).GetCollectorByIDAsync(traced);
                frames = await service.GetFrameCountAsync(traced, CancellationToken.None);
                // The reloaded collector holds exactly the frames the store counts, which is at
                // least the three waited for.
                Assert.Equal(frames, loaded.GetData().GetSeries().Count);
                Assert.True(frames >= 3);
                // The latencies read back equal the first frames traced live, each taken for its
                // own collector's target host.
                Assert.Equal(first.GetData().GetSeries().GetValues().Take((int)frames).Select(s => s.GetLatency(first.TargetHost)), loaded.GetData().GetSeries().GetValues().Select(s => s.GetLatency(loaded.TargetHost)));
                // After loading, the first session is listed as Pause rather than Active.
                Assert.Equal(SessionState.Pause, (await service.ListSessionsAsync())[0].State);

                // PauseRunningCollectorsAsync also pauses the Sentinel-mode session.
                await service.PauseRunningCollectorsAsync();
                Assert.Equal(CollectorStatus.Paused, hub.Status);
                // Settings are saved before disposal so the restarted service can read them back.
                await service.SaveSettingsAsync(new MetaSettings { MagnetoEnabled = true, HostStatDefs = new[] { "avg", "loss" } });
            }

            using (CollectorService restarted = new CollectorService(this.directory))
            {
                // After a restart the two ordinary sessions are Recorded while the Sentinel-mode
                // one is Recording, and the store keeps at least the frames counted before.
                Assert.Equal(new[] { SessionState.Recorded, SessionState.Recorded, SessionState.Recording }, (await restarted.ListSessionsAsync()).Select(session => session.State));
                Assert.True(restarted.IsMagnetoEnabled());
                Assert.True(await restarted.GetFrameCountAsync(traced, CancellationToken.None) >= frames);
                // An ID the store does not hold loads as null.
                Assert.Null(await restarted.LoadSessionAsync("404"));
            }
        }

        [Fact]
        public async Task AlertLogNamesTargetsLoadingSessionsOrFallingBack()
        {
            using (CollectorService service = new CollectorService(this.directory))
            {
                // Closing a session with a one-hour interval leaves session 1 in the store and
                // nothing running.
                Collector live = await service.CreateSessionAsync("localhost", IPAddress.Loopback, TimeSpan.FromHours(1));
                await live.CloseAsync(false);
            }
            using (CollectorService service = new CollectorService(this.directory))
            {
                // Entries for session 1, which only the store holds, and for a session that no longer exists.
                foreach (string id in new[] { "1", "99" })
                {
                    // These collectors are built by hand around the service's alert system, so
                    // only the store knows session 1 and nothing knows 99.
                    Collector collector = new Collector(id, long.Parse(id), IPAddress.Loopback, TimeSpan.FromSeconds(5), service.AlertSystem, null);
                    LatencySampleCountCondition condition = service.AlertSystem.AddCondition<LatencySampleCountCondition>(collector, collector.TargetHost);
                    // With SamplesOver at 1, the single sample added below is enough for each
                    // collector to get a log entry.
                    condition.SamplesOver = 1;
                    SampleRecord record = new SampleRecord(true, DateTime.UtcNow, TimeSpan.FromSeconds(5), new RouteRecord(new[] { collector.TargetHost }));
                    record.GetLatencies()[1] = 500f;
                    collector.GetData().GetSeries().TryAdd(record);
                    // The record goes into the series and is then announced to the timeline at its
                    // own time; the snapshot below finds an entry for each collector.
                    await collector.GetTimeline().NewSampleSetAsync(record.GetDateTime());
                }

                AlertLogSnapshot snapshot = await AlertLogSnapshot.CreateAsync(service.AlertSystem, service);
                // The stored session is named by its target address, while the unknown one falls
                // back to a fixed message text.
                Assert.Equal(new[] { "127.0.0.1", "ErrorMessages.PL" }, snapshot.Entries.Select(entry => entry.TargetDisplayName));
                Assert.Equal("1", await service.GetCollectorIDBySessionIDAsync("1"));
            }
        }

        [Fact]
        public async Task ServerConnectionBuildsLayoutsRebuildsThemAndReportsForcedDisconnect()
        {
            using (CollectorService service = new CollectorService(this.directory))
            {
                await service.SaveSettingsAsync(new MetaSettings { MagnetoEnabled = true, HostStatDefs = new[] { "avg" } });
                Transport transport = new Transport();
                ServerConnection connection = await ServerConnection.Create(transport, service, new LicenseService(), service.AlertSystem, null);

                // Target columns take the saved stat definitions, and summary columns share the
                // connection's full set by reference.
                Assert.Equal(new[] { "avg" }, connection.TargetColumnDefs.StatDefs.Definitions);
                Assert.Same(connection.AllStatDefs, connection.SummaryColumnDefs.StatDefs);
                // In Free mode, target columns report Magneto off even though settings enable it,
                // while summary columns report it on.
                Assert.Equal((LicenseStatusMode.Free, false, true), (connection.TargetColumnDefs.Mode, connection.TargetColumnDefs.MagnetoEnabled, connection.SummaryColumnDefs.MagnetoEnabled));
                Assert.True(connection.IsRemoting);

                await service.SaveSettingsAsync(new MetaSettings { MagnetoEnabled = true });
                // Saving settings again rebuilds the layouts on the open connection, and target
                // columns now report Magneto on.
                Assert.True(connection.TargetColumnDefs.MagnetoEnabled);

                int disconnects = 0;
                connection.ForcefullyDisconnected += () => disconnects++;
                transport.Raise(ConnectionState.Disconnected);
                transport.Raise(ConnectionState.ForceDisconnected);
                // Only a forced disconnect raises ForcefullyDisconnected; an ordinary disconnect
                // is ignored, so the count is one.
                Assert.Equal(1, disconnects);
            }
        }
    }
}
