/*
 * Platform checks run on a live machine. The interface logic is compared with what networksetup
 * and /sys/class/net list, and a hub client answers an interface data request through a service
 * host. The rest cover theme detection following user defaults and the theme-changed notification,
 * the renew banner's clicks, which licence modes count as valid, and two HTTP client factories
 * against a local HTTPS server with a self-signed certificate. Run is the shared helper for
 * calling command-line tools.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using AlertLogs;
using AppKit;
using C;
using Foundation;
using MagHubClient;
using MagHubShared.Messaging.Messages.HubMessages;
using MagHubShared.Messaging.Messages.SentinelMessages;
using Seldevel.Licensing;
using Updates;
using Xunit;

namespace Seldevel.Tests
{
    [Collection("app")]
    public class PlatformTests
    {
        /// <summary>
        /// Reads all output before WaitForExit, so a full pipe cannot stall the child; splitting on
        /// newlines drops empty entries, so a trailing newline adds no blank line.
        /// </summary>
        private static string[] Run(string program, string arguments)
        {
            Process process = Process.Start(new ProcessStartInfo(program, arguments) { RedirectStandardOutput = true });
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return output.Split('\n', StringSplitOptions.RemoveEmptyEntries);
        }

        [Fact]
        public async Task InterfacesComeFromThisMachineAndAnswerTheHub()
        {
            MacNetworkInterfaceLogic logic = new MacNetworkInterfaceLogic();
            // Sorted device names except lo, to match the sorted keys compared below.
            string[] devices = Directory.GetFileSystemEntries("/sys/class/net").Select(Path.GetFileName).Where(device => device != "lo").OrderBy(device => device).ToArray();
            // Skip(1) leaves out the listing's first line.
            Assert.Equal(Run("/usr/sbin/networksetup", "-listallnetworkservices").Skip(1), logic.InterfaceNamesInOrder());

            // Each hardware port is paired with the device on the line after it.
            string[] ports = Run("/usr/sbin/networksetup", "-listallhardwareports").Where(line => line.StartsWith("Hardware Port: ")).Select(line => line.Substring(15)).ToArray();
            // Devices and ports are zipped in order, and the logic's pairs are compared in its own
            // enumeration order, with the strings joined as the logic formats them.
            Assert.Equal(devices.Zip(ports, (device, port) => (device, port + "StringTable.aN" + device + "StringTable.h")), logic.GetRegisteredNameForInterface().Select(pair => (pair.Key, pair.Value)));
            Assert.Equal(devices, logic.GetInterfaceTypeForInterfaceMap().Keys.OrderBy(device => device));
            // Both the loopback address and the name localhost map to lo.
            Assert.Equal("lo", logic.GetIdForInterfaceUsedForTarget("127.0.0.1"));
            Assert.Equal("lo", logic.GetIdForInterfaceUsedForTarget("localhost"));
            Assert.Empty(logic.GetWirelessNetworkInterfaceSignalQuality());

            SentinelClient hub = new SentinelClient("me") { NetworkInterfaceLogic = logic };
            // The host is not stored; the hub is passed in so that the request delivered next is
            // answered.
            new h.ServiceHost(CollectorService.Instance ?? new CollectorService(Directory.CreateTempSubdirectory().FullName), Dns.Interop.DnsResolver.Instance, hub);
            await hub.DeliverAsync(new NetworkInterfaceDataRequest { RequestId = "n1" });
            // Single also proves that exactly one message was sent.
            CommandResultsMessage answer = (CommandResultsMessage)Assert.Single(hub.Sent);
            Assert.True(answer.Success && answer.RequestId == "n1");
            // The answer's JSON holds the first sorted device name as a quoted string.
            Assert.Contains("\"" + devices[0] + "\"", answer.MessageResultJson);
        }

        [Fact]
        public void ThemeFollowsTheDefaultsWhenTheyChange()
        {
            NSUserDefaults.StandardUserDefaults.SetString("Dark", "AppleInterfaceStyle");
            try
            {
                Assert.True(ThemeDetector.IsDarkMode());
                Assert.Equal((ThemeMode.Dark, ThemeVariant.Auto, ThemeMode.Dark, ThemeMode.Dark), (ThemeDetector.ResolveFallbackTheme().Mode, ThemeDetector.ResolveFallbackTheme().Variant, ThemeDetector.ResolveSelector().Mode, ThemeDetector.ResolveState().Mode));
                // Clearing the default alone does not change the answer; only after the
                // notification below does the mode turn light.
                NSUserDefaults.StandardUserDefaults.SetString(null, "AppleInterfaceStyle");
                Assert.True(ThemeDetector.IsDarkMode());
                NSDistributedNotificationCenter.GetDefaultCenter().PostNotificationName("AppleInterfaceThemeChangedNotification", null);
                Assert.Equal(ThemeMode.Light, ThemeDetector.CurrentThemeMode());
            }
            finally
            {
                // Clears the override even if an assert failed, so later tests see the default
                // theme.
                NSUserDefaults.StandardUserDefaults.SetString(null, "AppleInterfaceStyle");
            }
        }

        [Fact]
        public void BannerRenewOpensItsPageAndHideCallsTheHandler()
        {
            RenewBannerView banner = new RenewBannerView();
            RenewSegmentedControl button = banner.Subviews.OfType<RenewSegmentedControl>().Single();
            Assert.Equal("Strings.MaintenanceMenuRenewNow", banner.GetButtonLabel());
            button.SelectedSegment = 0;
            // Clicking segment 0 opens the renew page and resets the selection to -1, no segment
            // selected.
            button.PerformClick(null);
            Assert.Equal("StringTable.RenewUrl", NSWorkspace.SharedWorkspace.Opened.Last());
            Assert.Equal(-1, button.SelectedSegment);

            int hidden = 0;
            banner.AddClickHandler(() => hidden++);
            // Item 0 of segment 1's menu runs the click handler once.
            button.GetMenu(1).PerformActionForItem(0);
            Assert.Equal(1, hidden);
            banner.SetMessage("renew soon");
            Assert.Equal("renew soon", banner.GetMessage());
        }

        [Fact]
        public void LicenceDataIsValidOnlyForItsMode()
        {
            // A default LicenseData counts as valid for Free only.
            Assert.True(new LicenseData().HasValidLicense(LicenseStatusMode.Free));
            Assert.False(new LicenseData().HasValidLicense(LicenseStatusMode.Paid));
            Assert.False(new LicenseData().HasValidLicense(LicenseStatusMode.Standard));
        }

        [Fact]
        public async Task TrustAllClientAcceptsASelfSignedServer()
        {
            using RSA key = RSA.Create(2048);
            // The certificate is valid from a day ago to a day ahead; the PKCS#12 round trip loads
            // it with its private key for the server side.
            X509Certificate2 certificate = X509CertificateLoader.LoadPkcs12(new CertificateRequest("CN=self", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1).CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1)).Export(X509ContentType.Pfx), null);
            // Port 0 lets the system pick a free port, which is read back when the URL is built.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            _ = Task.Run(async () =>
            {
                // Two connections are accepted, one per client request below; the catch swallows
                // the first one's failed handshake so the loop reaches the second.
                for (int i = 0; i < 2; i++)
                {
                    using TcpClient connection = await listener.AcceptTcpClientAsync();
                    using SslStream tls = new SslStream(connection.GetStream());
                    try
                    {
                        await tls.AuthenticateAsServerAsync(certificate);
                        // The request is read but not parsed; the fixed reply carries a two-byte
                        // body and closes the connection.
                        await tls.ReadAsync(new byte[4096]);
                        await tls.WriteAsync("HTTP/1.1 200 OK\r\nContent-Length: 2\r\nConnection: close\r\n\r\nok"u8.ToArray());
                    }
                    catch (Exception)
                    {
                    }
                }
            });
            string url = "https://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/";
            // The strict client rejects the self-signed certificate, so the request throws.
            await Assert.ThrowsAsync<HttpRequestException>(() => A.HttpClientFactory.Create("strict").GetStringAsync(url));
            Assert.Equal("ok", await new TrustAllHttpClientFactory().CreateClient("all").GetStringAsync(url));
            listener.Stop();
        }
    }
}
