/*
 * Tests the update check against a local version server and the install of bundles pushed by the
 * hub. Serve writes a version record and starts a Python script that serves it. It reads the port
 * from the script's first output line and collects every later line as a request record. It then
 * writes remote-config.json so the app sends its checks there. The constructor sets up the
 * collector service and removes any earlier remote config before each test; Dispose stops the
 * server and deletes the temporary folder.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AlertLogs;
using App.Licensing;
using AppKit;
using Foundation;
using MagHubClient;
using MagHubShared.Messaging.Messages.HubMessages;
using MagHubShared.Messaging.Messages.SentinelMessages;
using PingPlotter.Mac;
using Updates;
using Xunit;

namespace Seldevel.Tests
{
    [Collection("app")]
    public class UpdateTests : IDisposable
    {
        private readonly string folder = Directory.CreateTempSubdirectory().FullName;
        private readonly ConcurrentQueue<string> requests = new ConcurrentQueue<string>();
        private Process server;

        public UpdateTests()
        {
            // A constructor cannot await, so the initialisation is waited on synchronously.
            CollectorService.InitializeAsync(Directory.CreateTempSubdirectory().FullName).Wait();
            // Removes the config that an earlier test pointed at its own server.
            File.Delete(AppDelegate.DataPath("remote-config.json"));
        }

        public void Dispose()
        {
            // The server is null when a test never called Serve.
            this.server?.Kill();
            Directory.Delete(this.folder, true);
        }

        // The version-server stand-in answers with a record and the remote config points the app at it.
        private string Serve(string version, string status = "StringTable.NewVersionStatus")
        {
            string record = Path.Combine(this.folder, "record.json");
            File.WriteAllText(record, "{\"StringTable.VersionStatusKey\":\"" + status + "\",\"StringTable.VersionNumberKey\":\"" + version + "\",\"StringTable.ReleaseDateKey\":1700000000,\"version\":\"" + version + "\",\"StringTable.ProductPageUrlKey\":\"https://example.com/" + version + "\"}");
            // The script sits five levels above the test output folder, under stubs.
            string script = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs/version-server.py"));
            this.server = Process.Start(new ProcessStartInfo("python3") { ArgumentList = { script, record, "0" }, RedirectStandardOutput = true });
            string port = this.server.StandardOutput.ReadLine();
            // Background reader: each line the server prints after the port is queued as one
            // request.
            Task.Run(() => { for (string line; (line = this.server.StandardOutput.ReadLine()) != null;) this.requests.Enqueue(line); });
            // The server address carries a /base path and a tenant=7 query, both checked in the
            // requests.
            File.WriteAllText(AppDelegate.DataPath("remote-config.json"), "{\"StringTable.LicenseServerKey\":\"http://127.0.0.1:" + port + "/base?tenant=7\"}");
            return port;
        }

        [Fact]
        public async Task ForcedCheckAsksTheServerAndOffersTheNewVersion()
        {
            this.Serve("9.9.9");
            PlatformSettings settings = new PlatformSettings { LastVersionCheckDate = DateTime.Now, LastCheckedVersionNumber = "1.0.0" };
            // The forced check asks the server even though the last check was just now.
            await UpdateChecker.CheckForUpdatesAsync(settings, true);

            // Waits up to five seconds for the request line; Single then shows that only one
            // request was made.
            SpinWait.SpinUntil(() => this.requests.Count > 0, TimeSpan.FromSeconds(5));
            string request = Assert.Single(this.requests);
            // The check path is appended after /base, and tenant=7 follows the query strings.
            Assert.Contains("\"path\": \"/base/StringTable.VersionCheckPath/StringTable.FreeLicenseType\"", request);
            Assert.Contains("\"query\": \"StringTable.ProductQueryPrefixUpdatesStringTable.BypassCacheQueryStringTable.QuerySeparatortenant=7\"", request);
            Assert.Contains("\"StringTable.VersionParameterName\": \"1.0.0\"", request);
            // The prompt's first button opens the product page.
            Assert.Equal("9.9.9", NSAlert.LastMessageText);
            // The product page address from the record is opened.
            Assert.Equal("https://example.com/9.9.9", NSWorkspace.SharedWorkspace.Opened.Last());
            // The server's answer is kept in the settings.
            Assert.Contains("9.9.9", settings.LastVersioncheckResults);
            Assert.False(UpdateChecker.IsTrialExpired());

            // Within 7 days of the last check an automatic check does not ask the server.
            await UpdateChecker.CheckForUpdatesAsync(settings, false);
            Thread.Sleep(100);
            // The second check made no new request.
            Assert.Single(this.requests);
        }

        [Fact]
        public async Task NextVersionNotifiesOnlyWhenTheServersVersionChangesAndFailuresFallBack()
        {
            this.Serve("9.9.9");
            // The cached result already holds the server's 9.9.9, and no last check date is set.
            PlatformSettings settings = new PlatformSettings { NotifyVersionMethod = NotifyVersionMethod.NextVersion, LastVersioncheckResults = "{\"version\":\"9.9.9\"}" };
            await UpdateChecker.CheckForUpdatesAsync(settings, false);
            // The version has not changed, so the method stays NextVersion.
            Assert.Equal(NotifyVersionMethod.NextVersion, settings.NotifyVersionMethod);
            settings.LastVersioncheckResults = "{\"version\":\"9.0.0\"}";
            // Eight days ago is beyond the seven-day window, so this automatic check reaches the
            // server.
            settings.LastVersionCheckDate = DateTime.Now.AddDays(-8);
            await UpdateChecker.CheckForUpdatesAsync(settings, false);
            // The server's version differs from the cached 9.0.0, so the method resets to Normal
            // and the prompt shows 9.9.9.
            Assert.Equal(NotifyVersionMethod.Normal, settings.NotifyVersionMethod);
            Assert.Equal("9.9.9", NSAlert.LastMessageText);

            // With the server gone the cached result is offered; without a cache the built-in one says up to date.
            this.server.Kill();
            // The cached result holds a beta status and version 8.0.0.
            settings.LastVersioncheckResults = "{\"StringTable.VersionStatusKey\":\"StringTable.BetaVersionStatus\",\"StringTable.VersionNumberKey\":\"8.0.0\"}";
            int opened = NSWorkspace.SharedWorkspace.Opened.Count;
            await UpdateChecker.CheckForUpdatesAsync(settings, true);
            Assert.Equal("8.0.0", NSAlert.LastMessageText);
            // Offering the cached result opens no page.
            Assert.Equal(opened, NSWorkspace.SharedWorkspace.Opened.Count);
            settings.LastVersioncheckResults = null;
            await UpdateChecker.CheckForUpdatesAsync(settings, true);
            // With no cache, the built-in result's up-to-date message is shown.
            Assert.Equal("StringTable.UpToDateMessage", NSAlert.LastMessageText);
            // Splitting on '\n' keeps empty entries, so a trailing newline counts: two items
            // without diagnostics, six with them enabled.
            Assert.Equal(2, UpdateRequest.BuildReport(new D.DiagnosticsSettings(), "x").Split('\n').Length);
            Assert.Equal(6, UpdateRequest.BuildReport(new D.DiagnosticsSettings { Enabled = true }, "x").Split('\n').Length);
        }

        [Fact]
        public async Task CheckUrlOfAServerWithoutQueryAndItsBasicUser()
        {
            string port = this.Serve("9.9.9");
            // Overwrites the config with a server that has no path or query but has a user name
            // and password.
            File.WriteAllText(AppDelegate.DataPath("remote-config.json"), "{\"StringTable.LicenseServerKey\":\"http://127.0.0.1:" + port + "\",\"StringTable.ServerUserNameKey\":\"ann\",\"StringTable.ServerPasswordKey\":\"pw\"}");
            await UpdateRequest.PostVersionCheckAsync();

            SpinWait.SpinUntil(() => this.requests.Count > 0, TimeSpan.FromSeconds(5));
            string request = Assert.Single(this.requests);
            // Only the product prefix remains as the query.
            Assert.Contains("\"query\": \"StringTable.ProductQueryPrefixUpdates\"", request);
            // The server sees the configured user name.
            Assert.Contains("\"user\": \"ann\"", request);
        }

        private byte[] Bundle(string file, string content)
        {
            // leaveOpen keeps the stream usable after the archive is disposed; disposing writes
            // the zip's central directory before ToArray reads it.
            MemoryStream zip = new MemoryStream();
            using (ZipArchive archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
            {
                // The entry sits inside a top-level folder in the archive.
                ZipArchiveEntry entry = archive.CreateEntry("StringTable.FG/" + file);
                // The upper 16 bits of a zip entry's external attributes carry the Unix mode; 755
                // octal makes the file runnable by everyone.
                entry.ExternalAttributes = Convert.ToInt32("755", 8) << 16;
                using (StreamWriter writer = new StreamWriter(entry.Open())) writer.Write(content);
            }
            return zip.ToArray();
        }

        [Fact]
        public async Task HubUpdateUnpacksAndSwapsTheBundleOrRestartsTheServiceReportingToTheHub()
        {
            SentinelClient hub = new SentinelClient("me");
            // The host wires the collector service and resolver to the hub, so delivered messages
            // are answered there.
            new h.ServiceHost(CollectorService.Instance, Dns.Interop.DnsResolver.Instance, hub);
            async Task<bool> Install(string version, byte[] bundle)
            {
                await hub.DeliverAsync(new VersionUpdateMessage { RequestId = version, Version = version, Bundle = bundle });
                // Results are matched by request id, so each install uses a distinct version as
                // its id.
                return hub.Sent.OfType<CommandResultsMessage>().Single(result => result.RequestId == version).Success;
            }
            string current = Path.Combine(this.folder, "Current.app");
            Directory.CreateDirectory(current);
            File.WriteAllText(Path.Combine(current, "old.txt"), "5.0");
            string bundlePath = NSBundle.MainBundle.BundlePath;
            // The install writes into the current bundle path, which points at the temporary
            // folder until the finally block restores it.
            NSBundle.MainBundle.BundlePath = current;
            try
            {
                Assert.True(await Install("5.26.1", this.Bundle("new.txt", "5.26.1")));
                Assert.Equal("5.26.1", File.ReadAllText(Path.Combine(current, "new.txt")));
                // The old bundle's contents are replaced, not merged.
                Assert.False(File.Exists(Path.Combine(current, "old.txt")));
                string[] progress = hub.Sent.OfType<AutoUpdateProgressMessage>().Select(message => message.Message).ToArray();
                // Only the first 14 characters of each progress message are compared, the length
                // of each key, so any text after it may vary.
                Assert.Equal(new[] { "StringTable.eS", "StringTable.eU", "StringTable.eV", "StringTable.eX", "StringTable.ex" }, progress.Select(line => line.Substring(0, 14)));
                // The app is reopened from the bundle path.
                Assert.EndsWith(current, NSWorkspace.SharedWorkspace.Opened.Last());

                // A bundle that is not a zip ends the install with a message; one that cannot be written fails it.
                Assert.True(await Install("5.26.2", new byte[] { 1, 2, 3 }));
                Assert.Equal("StringTable.et", hub.Sent.OfType<AutoUpdateProgressMessage>().Last().Message);
                Assert.False(await Install("5.26.3", null));

                // From 5.27 on, with the service installed, the new bundle's service is started instead;
                // a later bundle without one does not start the earlier one's.
                File.WriteAllText("StringTable.Dz", "");
                // The bundle's script exits with code 3, which appears between the two strings of
                // the final progress message.
                await Install("5.27+8", this.Bundle("StringTable.CC/StringTable.ey/StringTable.I", "#!/bin/sh\nexit 3\n"));
                Assert.Equal("StringTable.FBStringTable.FE3StringTable.Fb", hub.Sent.OfType<AutoUpdateProgressMessage>().Last().Message);
                await Install("5.27", this.Bundle("other.txt", ""));
                // The later bundle without the script ends on a different message.
                Assert.Equal("StringTable.eZ", hub.Sent.OfType<AutoUpdateProgressMessage>().Last().Message);
            }
            finally
            {
                NSBundle.MainBundle.BundlePath = bundlePath;
                // Removes the marker file from the working directory.
                File.Delete("StringTable.Dz");
            }
        }
    }
}
