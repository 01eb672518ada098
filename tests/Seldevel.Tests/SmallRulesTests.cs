/*
 * Small unit rules: FocusTimer's time per key, a LegacyWorkspaceTarget read from XML with its
 * session id, the byte layout and round trip of the native socket address structs, and the rules
 * behind CredentialSettings.IsConfigured and Reading.NearlyEqual.
 */
using System;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading;
using System.IO;
using System.Xml.Serialization;
using Configuration;
using Measurements;
using Packaging;
using Seldevel.ViewModel;
using Xunit;

namespace Seldevel.Tests
{
    public class SmallRulesTests
    {
        [Fact]
        public void FocusTimeAddsUpUnderKeysOnceClosed()
        {
            FocusTimer timer = FocusTimer.Create("trace");
            Thread.Sleep(30);
            timer.SwitchTo("summary");
            Thread.Sleep(20);
            // Switching to the key already in focus adds no entry; the two listed durations are
            // trace and summary.
            timer.SwitchTo("summary");
            timer.SwitchTo("trace");
            // This second trace span is still open, so it is not yet in the durations.
            Thread.Sleep(40);

            var durations = timer.GetDurations();
            Assert.Equal(2, durations.Count);
            Assert.Equal("trace", durations[0].Item1);
            // Values are in seconds: 30 ms of sleep must give at least 0.025.
            Assert.InRange(durations[0].Item2, 0.025, 1);
            Assert.InRange(durations[1].Item2, 0.015, 1);
            // The total equals the sum of the two closed spans to nine digits.
            Assert.Equal(durations[0].Item2 + durations[1].Item2, timer.GetTotalDuration(), 9);
            string report = timer.BuildReport("report {0}:", 1);
            // The format's {0} takes 1, and the first key follows directly.
            Assert.StartsWith("report 1:trace", report);
            Assert.Contains(durations[1].Item2.ToString(), report);
            Assert.True(timer.IsFocusElsewhere());

            timer.ResetFocus();
            Assert.False(timer.IsFocusElsewhere());
            // ResetFocus closes the open trace span, so the total now exceeds the earlier sum.
            Assert.True(timer.GetTotalDuration() > durations[0].Item2 + durations[1].Item2);
            timer.ClearAll();
            Assert.Empty(timer.GetDurations());
        }

        [Fact]
        public void WorkspaceTargetReadsFromXml()
        {
            string xml = "<LegacyWorkspaceTarget TargetName=\"router\" IP=\"127.0.0.1\" TraceInterval=\"2500\" UniqueID=\"a\" TargetPaused=\"true\">"
                + "<IsVisible>true</IsVisible><TimeGraphs><TimeGraph HostID=\"3\" IPAddress=\"127.0.0.3\" Visible=\"1\" />"
                + "<TimeGraph HostID=\"4\" Visible=\"0\" /></TimeGraphs></LegacyWorkspaceTarget>";
            LegacyWorkspaceTarget target = (LegacyWorkspaceTarget)new XmlSerializer(typeof(LegacyWorkspaceTarget)).Deserialize(new StringReader(xml));

            Assert.Equal("router", target.TargetName);
            // The TraceInterval attribute "2500" is read as a number.
            Assert.Equal(2500, target.TraceInterval);
            Assert.True(target.TargetPaused && target.IsVisible);
            Assert.Equal(2, target.TimeGraphs.Count);
            Assert.Equal("127.0.0.3", target.TimeGraphs[0].IPAddress);
            // The second graph has no IPAddress attribute and a Visible of 0.
            Assert.Equal(0, target.TimeGraphs[1].Visible);
            // FNV-1a of "a".
            Assert.Equal("3826002220", target.GetSessionIDFromUniqueIDHash());
            // A target with no UniqueID gives "0".
            Assert.Equal("0", new LegacyWorkspaceTarget().GetSessionIDFromUniqueIDHash());
        }

        [Fact]
        public void SockAddrStructsLayOutEndpointsAndBack()
        {
            // The %4 suffix sets scope id 4.
            IPEndPoint endPoint = new IPEndPoint(IPAddress.Parse("fe80::1%4"), 443);
            SockAddrIn6 full = new SockAddrIn6(endPoint);
            byte[] native = new byte[SockAddrIn6.Size];
            IntPtr buffer = Marshal.AllocHGlobal(SockAddrIn6.Size);
            Marshal.StructureToPtr(full, buffer, false);
            Marshal.Copy(buffer, native, 0, native.Length);
            Marshal.FreeHGlobal(buffer);
            // Byte 0 is 28, the size SockAddrIn6Compact reports; byte 1 is 30, the family it
            // reports; bytes 2 and 3 hold port 443 big-endian, 1 * 256 + 187.
            Assert.Equal(new byte[] { 28, 30, 1, 187 }, native[..4]);
            // The last four bytes hold the scope id 4; this slice is four bytes long only if the
            // struct is 28 bytes.
            Assert.Equal(new byte[] { 0, 0, 0, 4 }, native[24..]);
            // The scope is not carried back, so the result equals plain fe80::1.
            Assert.Equal(IPAddress.Parse("fe80::1"), full.ToIPAddress());
            Assert.Equal(443, full.GetPort());

            SockAddrIn6Compact compact = new SockAddrIn6Compact(endPoint);
            Assert.Equal(30, compact.Family);
            Assert.Equal(28, SockAddrIn6Compact.Size);
            // An IPv4 address in either IPv6 struct throws exactly Exception, since Assert.Throws
            // does not accept subclasses.
            Assert.Throws<Exception>(() => new SockAddrIn6Compact(IPAddress.Loopback));
            Assert.Throws<Exception>(() => new SockAddrIn6(IPAddress.Loopback));

            SockAddrIn v4 = new SockAddrIn(new IPEndPoint(IPAddress.Loopback, 8080));
            Assert.Equal(16, v4.TotalLength);
            Assert.Equal(8080, v4.GetPort());
            Assert.Equal(IPAddress.Loopback, new SockAddrInCompact(IPAddress.Loopback).ToIPAddress());
        }

        [Fact]
        public void CredentialsAndReadingsFollowTheirRules()
        {
            Assert.True(new CredentialSettings { AccountName = "probe", AccountKey = "k" }.IsConfigured());
            // A key of only whitespace does not count as configured.
            Assert.False(new CredentialSettings { AccountName = "probe", AccountKey = " " }.IsConfigured());

            Assert.True(Reading.NearlyEqual(null, null, 0));
            Assert.False(Reading.NearlyEqual(new Reading(1, 1f), null, 0));
            // The same first value with a difference of 0.4, within the 0.5 tolerance, counts as
            // equal; a difference of 1 does not, nor do differing first values.
            Assert.True(Reading.NearlyEqual(new Reading(3, 10.0f), new Reading(3, 10.4f), 0.5f));
            Assert.False(Reading.NearlyEqual(new Reading(3, 10.0f), new Reading(3, 11f), 0.5f));
            Assert.False(Reading.NearlyEqual(new Reading(2, 10.0f), new Reading(3, 10.0f), 0.5f));
        }
    }
}
