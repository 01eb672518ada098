/*
 * Checks the native helpers the program uses on this platform: reverse and forward DNS lookups,
 * conversion between IP endpoints and socket address buffers, font measuring and drawing, and
 * reading bundled resources. CFGetRetainCount is imported from CoreFoundation so the tests can
 * read how many references a native object has. That count shows whether the wrappers retain and
 * release in balance.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using CoreGraphics;
using CoreText;
using Dns.Interop;
using Xunit;

namespace Seldevel.Tests
{
    public class InteropTests
    {
        [DllImport(ObjCRuntime.Constants.CoreFoundationLibrary)]
        private static extern nint CFGetRetainCount(IntPtr handle);

        [Fact]
        public async Task ReverseLookupGivesTheHostsNamesAndFailsLocally()
        {
            Assert.Contains("localhost", await DnsResolver.Instance.ResolveNamesAsync(IPAddress.Loopback, false));
            // Ten resolvers are each disposed right after starting a lookup, and all ten lookups
            // must still complete within five seconds, so disposal does not strand a pending
            // query.
            Task<string[]>[] queued = new Task<string[]>[10];
            for (int i = 0; i < queued.Length; i++)
                using (DnsResolver resolver = new DnsResolver(false)) queued[i] = resolver.ResolveNamesAsync(IPAddress.Loopback, false);
            Task all = Task.WhenAll(queued);
            // WhenAny returns the combined task only if it finished before the delay.
            Assert.Same(all, await Task.WhenAny(all, Task.Delay(5000)));
            // For an address with no reverse name, false as the second argument yields an empty
            // array, while true makes the same lookup throw.
            Assert.Empty(await DnsResolver.Instance.ResolveNamesAsync(IPAddress.Parse("192.0.2.1"), false));
            await Assert.ThrowsAsync<Exception>(() => DnsResolver.Instance.ResolveNamesAsync(IPAddress.Parse("192.0.2.1"), true));
        }

        [Fact]
        public async Task ForwardLookupGivesLoopbackAndRejectsUnknownNames()
        {
            using (CFHostHandle host = new CFHostHandle("localhost")) Assert.Contains(IPAddress.Loopback, host.GetAddresses());
            // An unknown name fails only when addresses are requested, with DnsException rather
            // than at construction.
            using (CFHostHandle host = new CFHostHandle("not-in-hosts")) Assert.Throws<DnsException>(() => host.GetAddresses());
            Assert.Contains(IPAddress.Loopback, await DnsResolver.Instance.ResolveAddressesAsync("localhost", AddressFamily.InterNetwork));
        }

        [Fact]
        public void SockAddrBuffersFollowTheBsdLayoutAndRetainsBalance()
        {
            using (SocketAddressConverter v4 = new SocketAddressConverter(new IPEndPoint(IPAddress.Parse("10.1.2.3"), 443)))
            {
                // Only the first eight bytes are compared, and parsing the native handle gives
                // back the original endpoint.
                Assert.Equal(new byte[] { 16, 2, 1, 187, 10, 1, 2, 3 }, v4.Data.Take(8));
                Assert.Equal(new IPEndPoint(IPAddress.Parse("10.1.2.3"), 443), SocketAddressConverter.ParseSockAddr(v4.NativeHandle));
                // A retain count of 1 means the converter holds the only reference to its buffer.
                Assert.Equal(1, CFGetRetainCount(v4.NativeHandle));
            }
            using (SocketAddressConverter v6 = new SocketAddressConverter(new IPEndPoint(IPAddress.IPv6Loopback, 8080)))
            {
                Assert.Equal(new byte[] { 28, 30, 0x1F, 0x90 }, v6.Data.Take(4));
                // The IPv6 buffer is 28 bytes long, and only its first four bytes are checked.
                Assert.Equal(28, v6.Data.Length);
                Assert.Equal(new IPEndPoint(IPAddress.IPv6Loopback, 8080), SocketAddressConverter.ParseSockAddr(v6.NativeHandle));
            }
            using (CFDataBuffer other = new CFDataBuffer(new byte[] { 16, 7, 0, 0, 1, 2, 3, 4 }))
            {
                // ParseSockAddr rejects this buffer with ArgumentException rather than returning
                // an endpoint.
                Assert.Throws<ArgumentException>(() => SocketAddressConverter.ParseSockAddr(other.NativeHandle));
                NativeCFData borrowed = new NativeCFData(other.NativeHandle);
                // Wrapping an existing handle adds a reference, raising the count from 1 to 2.
                Assert.Equal(2, CFGetRetainCount(other.NativeHandle));
                borrowed.Dispose();
                borrowed.Dispose();
                // The second Dispose releases nothing more, so the count returns to 1 and the
                // owning buffer keeps its reference.
                Assert.Equal(1, CFGetRetainCount(other.NativeHandle));
            }
            // A null endpoint and a zero handle are both refused at construction.
            Assert.Throws<ArgumentNullException>(() => new SocketAddressConverter(null));
            Assert.Throws<ArgumentNullException>(() => new CFArrayHandle(IntPtr.Zero));
        }

        [Fact]
        public void FontMetricsMeasureAndDrawRightAligned()
        {
            FontMetrics metrics = new FontMetrics(new CTFont("Menlo", 10));
            CGContext context = new CGContext();
            double width = metrics.MeasureWidthAsDouble("12 ms");
            Assert.True(width > metrics.MeasureWidthAsDouble("2 ms"));
            // Leading is compared to three decimal places.
            Assert.Equal(10, (double)metrics.Leading, 3);

            FontMetrics.SmoothingEnabled = true;
            metrics.DrawRightAligned(context, "12 ms", 100, 20);
            var drawn = Assert.Single(context.Drawn);
            Assert.Equal("12 ms", drawn.Text);
            // Right alignment starts the text at 100 minus its measured width and places it at 20
            // plus the font's x-height.
            Assert.Equal(100 - width, (double)drawn.X, 3);
            Assert.Equal(20 + (double)metrics.XHeight, (double)drawn.Y, 3);
            Assert.True(drawn.Smoothed);
            // Whether the drawn text is smoothed follows the static SmoothingEnabled, while the
            // context's own ShouldSmoothFonts is false after the call.
            Assert.False(context.ShouldSmoothFonts);
        }

        [Fact]
        public void ResourcesAreReadFromTheResourcesFolderAndMissingOnesThrowOnlyWhenAsked()
        {
            // The file is written into a Resources folder beside the test binaries, which is where
            // ResourceLookup reads from.
            string folder = Path.Combine(AppContext.BaseDirectory, "Resources");
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "legend.txt"), "hop latency");
            Assert.Equal("hop latency", ResourceLookup.Instance.ReadText("legend.txt"));
            // The 11 ASCII characters read back as 11 bytes.
            Assert.Equal(11, ResourceLookup.Instance.GetBytes("legend.txt", true).Length);
            // With false, a missing resource gives a null stream, whereas ReadBytes throws.
            Assert.Null(ResourceLookup.Instance.GetStream("missing.png", false));
            Assert.Throws<Exception>(() => ResourceLookup.Instance.ReadBytes("missing.png"));
        }
    }
}
