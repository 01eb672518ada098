/*
 * Tests the hub agent that sits between a hub client and a viewer client, using the real DNS
 * resolver and a collector service over a temporary folder. Each test delivers hub messages
 * through the fake hub client and then polls its Sent list with WaitSent for the agent's replies,
 * matched by request ID. The tests cover command results, session creation with address resolution
 * and data batches, and holding sample sets and errors while the hub is disconnected. They also
 * apply a hub batch to a collector and convert its parts back into messages. Dispose tears down
 * the agent before the service it uses, then deletes the folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;
using AlertLogs;
using App.Errors;
using Dns.Interop;
using MagHubClient;
using MagHubShared.Messaging.Messages.HubMessages;
using MagHubShared.Messaging.Messages.MagnetoMessages;
using MagHubShared.Messaging.Messages.SentinelMessages;
using Seldevel.Controller;
using Seldevel.ExceptionManagement;
using Seldevel.PacketGenerator;
using Seldevel.Utils;
using Xunit;

namespace Seldevel.Tests
{
    // One test stands in for the program's ICMP generator (see PacketSchedulerTests).
    [Collection("app")]
    public class HubAgentTests : IDisposable
    {
        private readonly string directory = Directory.CreateTempSubdirectory().FullName;
        private readonly CollectorService service;
        /// <summary>
        /// The hub client's ID matches the SentinelUniqueID sent in the session requests below.
        /// </summary>
        private readonly SentinelClient hub = new SentinelClient("sentinel-1");
        private readonly MagnetoClient viewers = new MagnetoClient();
        private readonly MagHubService agent;

        public HubAgentTests()
        {
            this.service = new CollectorService(this.directory);
            this.agent = new MagHubService(this.hub, this.viewers, DnsResolver.Instance, this.service);
        }

        public void Dispose()
        {
            this.agent.Dispose();
            this.service.Dispose();
            Directory.Delete(this.directory, true);
        }

        private T WaitSent<T>(Func<T, bool> match = null)
        {
            // Polls for up to ten seconds for a sent message of type T that passes the filter, or
            // any such message when no filter is given; if none arrives, First throws and the test
            // fails.
            SpinWait.SpinUntil(() => this.hub.Sent.OfType<T>().Any(match ?? (m => true)), TimeSpan.FromSeconds(10));
            return this.hub.Sent.OfType<T>().First(match ?? (m => true));
        }

        [Fact]
        public async Task CommandsAreAnsweredAndFailuresReported()
        {
            Assert.True(await this.hub.DeliverAsync(new HeartbeatMessage()));
            // The pong's timestamp must fall within the last five seconds, with both bounds taken
            // through the same ToUnixTime conversion.
            Assert.InRange(this.WaitSent<HeartbeatPongMessage>().UnixTimestampInMS, DateTime.UtcNow.AddSeconds(-5).ToUnixTime(), DateTime.UtcNow.ToUnixTime());

            await this.hub.DeliverAsync(new RestartAgentProcessRequest { RequestId = "r1" });
            // With no RestartAgentProcessHandler set, the request is answered with a failed result
            // that names the missing handler.
            CommandResultsMessage refused = this.WaitSent<CommandResultsMessage>(m => m.RequestId == "r1");
            Assert.False(refused.Success);
            Assert.Contains("Restart Agent Process handler", refused.MessageResultJson);
            bool restarted = false;
            this.agent.RestartAgentProcessHandler = () => restarted = true;
            await this.hub.DeliverAsync(new RestartAgentProcessRequest { RequestId = "r2" });
            // Once a handler is set, it is invoked and the same kind of request succeeds.
            Assert.True(restarted && this.WaitSent<CommandResultsMessage>(m => m.RequestId == "r2").Success);
            await this.hub.DeliverAsync(new VersionUpdateMessage { RequestId = "u1" });
            // A version update request is answered with a failure.
            Assert.False(this.WaitSent<CommandResultsMessage>(m => m.RequestId == "u1").Success);

            await this.hub.DeliverAsync(new SessionDataReceivedAckMessage { RequestId = "a1" });
            Assert.True(this.WaitSent<CommandResultsMessage>(m => m.RequestId == "a1").Success);
            await this.hub.DeliverAsync(new LndRequestMessage());
            // This message carries no request ID, so the reply is found by a null RequestId; its
            // result text names the message type.
            Assert.Contains(nameof(LndRequestMessage), this.WaitSent<CommandResultsMessage>(m => m.RequestId == null).MessageResultJson);
            // DeliverAsync returns false for an object that is not a hub message.
            Assert.False(await this.hub.DeliverAsync("not a hub message"));
        }

        [Fact]
        public async Task CreateSessionTracesResolvedTargetsSendsDataAndClosesOnRequest()
        {
            // The result carries both the hostname as given and its resolved address, and the hub
            // client keeps one sync state for the session ID.
            await this.hub.DeliverAsync(new CreateNewSessionRequestMessage { TargetDescription = "localhost", TraceInterval = 200, SessionID = 77, SessionUniqueID = "s-77", RequestUniqueID = "q1", SentinelUniqueID = "sentinel-1" });
            CreateNewSessionResultMessage created = this.WaitSent<CreateNewSessionResultMessage>(m => m.RequestUniqueID == "q1");
            Assert.True(created.Successful);
            Assert.Equal(("localhost", "127.0.0.1"), (created.TargetHostname, created.TargetIPAddress));
            Assert.Equal(77, Assert.Single(this.hub.SessionSyncStates).SessionID);

            // New sample sets go to the hub with their route and hosts.
            BatchUpdateMessage batch = this.WaitSent<BatchUpdateMessage>(m => m.NewSampleSets.Count > 0);
            Assert.Equal("127.0.0.1", Assert.Single(batch.HostUpdates).IPAddress);
            // Each sample set refers to its route by the route's ObjectID, sent in the same batch.
            Assert.Equal(batch.NewRoutes[0].ObjectID, batch.NewSampleSets[0].RouteID);

            Assert.True(await this.hub.DeliverAsync(new CloseMessage { SessionID = 77 }));
            SpinWait.SpinUntil(() => this.viewers.MagnetoMessageOutboxQueue.Count > 0, TimeSpan.FromSeconds(5));
            // A close from the hub is forwarded to the viewer outbox with the same session ID.
            Assert.Equal(77, Assert.IsType<CloseMessage>(this.viewers.MagnetoMessageOutboxQueue.Receive()).SessionID);

            // A name longer than DNS allows fails before any query is sent.
            await this.hub.DeliverAsync(new CreateNewSessionRequestMessage { TargetDescription = new string('a', 300), SessionID = 78, SessionUniqueID = "s-78", RequestUniqueID = "q2" });
            CreateNewSessionResultMessage refused = this.WaitSent<CreateNewSessionResultMessage>(m => m.RequestUniqueID == "q2");
            Assert.False(refused.Successful);
            Assert.Equal(SessionRefusedReason.Other, refused.RefusedReason);
            // The refusal reason is Other, and the error message begins with the name that was
            // given.
            Assert.StartsWith("Hostname: aaa", refused.ErrorMessage);
        }

        [Fact]
        public async Task ErrorsAndSampleSetsTracedWhileTheHubIsAwayReachItLater()
        {
            PacketSchedulerTests.RecordingGenerator generator = new PacketSchedulerTests.RecordingGenerator();
            // The recording generator replaces the program's generator only inside this using
            // block.
            using (PacketSchedulerTests.AsProgramGenerator(generator))
            {
                await this.hub.DeliverAsync(new CreateNewSessionRequestMessage { TargetDescription = "localhost", TraceInterval = 100, SessionID = 79, SessionUniqueID = "s-79", RequestUniqueID = "q3", SentinelUniqueID = "sentinel-1" });
                Assert.True(this.WaitSent<CreateNewSessionResultMessage>(m => m.RequestUniqueID == "q3").Successful);
                // From here the hub counts as disconnected, so whatever the session produces must
                // be held for later.
                this.hub.IsConnected = false;
                PacketInformation probe = null;
                SpinWait.SpinUntil(() => generator.Sent.TryPeek(out probe), TimeSpan.FromSeconds(10));
                // The first probe sent is failed with a TimeoutException whose message is probe,
                // recorded as an error for that collector.
                generator.Fail(new TimeoutException("probe"), probe.CollectorID);
                SpinWait.SpinUntil(() =>
                {
                    // Every queued packet is answered from its own target with latency 1 until the
                    // store holds two frames; Result blocks because SpinUntil needs a synchronous
                    // condition.
                    while (generator.Sent.TryDequeue(out PacketInformation packet)) { packet.ResponseAddress = packet.TargetAddress; packet.Latency = 1f; generator.Answer(packet); }
                    return this.service.GetFrameCountAsync(probe.CollectorID, CancellationToken.None).Result >= 2;
                }, TimeSpan.FromSeconds(10));
            }

            this.hub.IsConnected = true;
            // After reconnecting, a send-data request makes the agent send what it held: at least
            // two sample sets and exactly one bundle carrying the probe error.
            await this.hub.DeliverAsync(new SendDataCommandRequestMessage());
            BatchUpdateMessage batch = this.WaitSent<BatchUpdateMessage>();
            Assert.True(batch.NewSampleSets.Count >= 2);
            Assert.Contains("probe", Assert.Single(batch.ExceptionBundles).ExceptionBundleJson);
        }

        [Fact]
        public async Task HubDataLandsInACollectorInOrderAndMapsBack()
        {
            // A Magneto-mode collector with no alert system receives the batch directly, without
            // going through the service.
            Collector collector = new Collector("9", 9, IPAddress.Loopback, TimeSpan.FromSeconds(1), null, null) { Mode = CollectorMode.Magneto };
            float[] latencies = { 1.5f, 3.25f };
            byte[] latencyBytes = new byte[8];
            // Two 4-byte floats are copied into 8 bytes in the machine's byte order, the form in
            // which the batch carries latencies.
            Buffer.BlockCopy(latencies, 0, latencyBytes, 0, 8);
            long time = new DateTime(2026, 12, 1, 8, 0, 0, DateTimeKind.Utc).ToUnixTime();
            // The batch holds one error bundle, one comment, two sample sets (only the first on a
            // known route), one route listing host 2 before host 1, and two hosts, one with an
            // alias.
            BatchUpdateMessage batch = new BatchUpdateMessage
            {
                ExceptionBundles = new List<ExceptionBundleMessageData> { new ExceptionBundleMessageData { ObjectID = 41, ExceptionBundleJson = new ExceptionBundle(new TimeoutException("hop 2")).ToJson(Newtonsoft.Json.Formatting.None) } },
                CommentUpdates = new List<CommentMessageData> { new CommentMessageData { CommentID = 3, CommentValue = "router swap", DateTime = time, ObjectID = 8 } },
                NewSampleSets = new List<SampleSetMessageData>
                {
                    new SampleSetMessageData { ObjectID = time, SampleSetDateTime = time, RouteID = 5, Latencies = latencyBytes, TraceInterval = 2500 },
                    new SampleSetMessageData { SampleSetDateTime = time + 1, RouteID = 6, Latencies = latencyBytes },
                },
                NewRoutes = new List<RouteMessageData> { new RouteMessageData { ObjectID = 5, HostIDs = new[] { 2, 1 } } },
                HostUpdates = new List<HostMessageData>
                {
                    new HostMessageData { HostID = 1, IPAddress = "127.0.0.1", Hostname = "localhost", ObjectID = 11 },
                    new HostMessageData { HostID = 2, IPAddress = "127.0.0.2", Alias = "gateway", ObjectID = 12 },
                },
            };

            // Two hosts, the route, the sample set on it and the comment and bundle; the sample set on
            // an unknown route is not counted, and its failure is reported.
            List<Exception> failures = new List<Exception>();
            // Failures are reported through ContextException rather than thrown, so they are
            // collected here.
            this.agent.ContextException += failures.Add;
            Assert.Equal(6, await this.agent.MagnetoMessageDataHandlerAsync(collector, batch, true));
            // The reported failure is tagged with the collector's machine name under
            // SentinelClientID.
            Assert.Equal(collector.GetMachineName(), Assert.Single(failures).Data["SentinelClientID"]);
            // An alias becomes the host's full display name.
            Assert.Equal("gateway", collector.GetHosts().GetHostByHostID(2).FullDisplayName);
            c.SampleRecord sample = Assert.Single(collector.GetData().GetSeries().GetValues());
            Assert.Equal(new[] { 2, 1 }, sample.GetRoute().GetHosts().GetHostIDs());
            Assert.Equal(3.25f, sample.GetLatency(collector.TargetHost));
            Assert.Equal("router swap", Assert.Single(collector.Comments).GetValue());
            // The bundle keeps the batch's ObjectID, 41, as its CloudID.
            Assert.Equal(41, Assert.Single(await collector.ExceptionManager.GetExceptionBundlesAsync()).CloudID);
            await collector.ExceptionManager.ReleaseAsync();

            SampleSetMessageData back = sample.ToSampleSetMessageData();
            // Converting back restores the sample set's ObjectID, time, route 5 and trace interval
            // 2500, with the latency bytes unchanged.
            Assert.Equal((time, time, 5L, 2500u), (back.ObjectID, back.SampleSetDateTime, back.RouteID, back.TraceInterval));
            Assert.Equal(latencyBytes, back.Latencies);
            Assert.Equal(new[] { 2, 1 }, sample.GetRoute().ToRouteMessageData().HostIDs);
            // Hosts and comments convert back with their address, alias, object and comment IDs,
            // and time intact.
            Assert.Equal(("127.0.0.2", "gateway", 12L), (collector.GetHosts().GetHostByHostID(2).ToHostMessageData().IPAddress, collector.GetHosts().GetHostByHostID(2).ToHostMessageData().Alias, collector.GetHosts().GetHostByHostID(2).ToHostMessageData().ObjectID));
            Assert.Equal((3L, time), (collector.Comments[0].ToCommentMessageData().CommentID, collector.Comments[0].ToCommentMessageData().DateTime));

            await collector.CloseAsync(false);
            // Once the collector is closed, the same batch yields a count of 1.
            Assert.Equal(1, await this.agent.MagnetoMessageDataHandlerAsync(collector, batch, true));
        }
    }
}
