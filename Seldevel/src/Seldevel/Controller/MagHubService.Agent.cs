/*
 * Connects the agent to the hub through a SentinelClient. Incoming commands reach the Handle
 * methods, which answer with CommandResultsMessage posts, close or pause the hub's sessions, or
 * report a feature as unsupported. Each hub session has a SentinelCollectorDataAndSubscriptions
 * entry. New sample sets pass through its notification queue into a serial send queue, where
 * SendPendingMessagesToSentinel batches everything newer than the entry's markers into one
 * BatchUpdateMessage. Errors go out through the service's events rather than being thrown, and
 * every message handler added to the client is removed again by Dispose.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;
using AlertLogs;
using App.Errors;
using Dns.Interop;
using MagHubClient;
using MagHubShared.Messaging.Messages.HubMessages;
using MagHubShared.Messaging.Messages.MagnetoMessages;
using MagHubShared.Messaging.Messages.SentinelMessages;
using Newtonsoft.Json;
using Seldevel.ExceptionManagement;

namespace Seldevel.Controller
{
    /// <summary>
    /// The agent that answers the hub: it handles the hub's commands, traces the sessions the hub
    /// asks for through the collector service and sends their data to the hub.
    /// </summary>
    public partial class MagHubService
    {
        /// <summary>
        /// The signature of the trace factory built in the constructor.
        /// </summary>
        private delegate Task<Collector> CreateNewTraceDelegateAsync(string targetDescription, IPAddress resolvedIP, string host, string configID, TimeSpan traceInterval, string sessionUniqueID, long sessionID, CollectorMode mode, object options, string sentinelUniqueID, long sentinelID, bool isImport, long lastObjectID);

        private readonly SentinelClient _sentinelClient;
        private readonly MagnetoClient _magnetoClient;
        private readonly IDnsService _dnsResolver;
        /// <summary>
        /// Hub sessions keyed by SessionUniqueID, the key SendPendingMessagesToSentinel uses; the
        /// session list sent to the hub is these keys.
        /// </summary>
        private readonly ConcurrentDictionary<string, SentinelCollectorDataAndSubscriptions> _sentinelCollectors = new ConcurrentDictionary<string, SentinelCollectorDataAndSubscriptions>();
        /// <summary>
        /// The latest configuration JSON and packet type for each config ID, overwritten by
        /// UpdateSentinelConfiguration.
        /// </summary>
        private readonly ConcurrentDictionary<string, (string ConfigJson, string GenericPacketType)> _configurations = new ConcurrentDictionary<string, (string, string)>();
        /// <summary>
        /// Subscriptions made for each traced collector, guarded by their own lock and disposed by
        /// Dispose.
        /// </summary>
        private readonly List<IDisposable> _subscriptions = new List<IDisposable>();
        private readonly CreateNewTraceDelegateAsync _createNewTraceDelegateAsync;
        /// <summary>
        /// Null outside a batch: beginBatchHandling creates it and endBatchHandlingAsync drops it,
        /// so getBatchForCollector may only run between those two calls.
        /// </summary>
        private Dictionary<Collector, CollectorBatch> _batches;
        private Action<Exception> logSilentExceptionHandlers;
        private Action<Exception> contextExceptionHandlers;
        private Action<Exception> restartAgentErrorHandler;
        private Func<string, Task> messageHandlerAsync;
        private Func<SentinelClient, Task> sentinelConnectionEstablishedHandlersAsync;

        public MagHubService(SentinelClient sentinelClient, MagnetoClient magnetoClient, IDnsService dnsResolver, CollectorService collectorService)
        {
            this._sentinelClient = sentinelClient;
            this._magnetoClient = magnetoClient;
            this._dnsResolver = dnsResolver;
            // Creates the collector through the collector service, tags it with the hub's session
            // and sentinel IDs, and records its subscriptions so Dispose can end them.
            this._createNewTraceDelegateAsync = async (target, ip, host, configID, interval, sessionUniqueID, sessionID, mode, options, sentinelUniqueID, sentinelID, isImport, lastObjectID) =>
            {
                Collector collector = await collectorService.CreateSessionAsync(target, ip, interval, mode);
                collector.SessionID = sessionID;
                collector.SessionUniqueID = sessionUniqueID;
                collector.SentinelUniqueID = sentinelUniqueID;
                lock (this._subscriptions) this._subscriptions.Add(this.CreateSentinelCollectorSubscriptions(collector));
                return collector;
            };
            // Paired with the RemoveMessageHandler call in Dispose.
            this._sentinelClient.AddMessageHandler(this.HandleSentinelMessages);
        }

        public SentinelClient SentinelClient => this._sentinelClient;

        /// <summary>
        /// Custom accessors fold subscribers into the private delegate fields, which stay null
        /// while nobody is subscribed; a remove takes out the last matching subscription.
        /// </summary>
        public event Action<Exception> LogSilentException { add { this.logSilentExceptionHandlers += value; } remove { this.logSilentExceptionHandlers -= value; } }

        public event Action<Exception> ContextException { add { this.contextExceptionHandlers += value; } remove { this.contextExceptionHandlers -= value; } }

        public event Action<Exception> RestartAgentError { add { this.restartAgentErrorHandler += value; } remove { this.restartAgentErrorHandler -= value; } }

        public event Func<string, Task> SentinelClientStateChanged { add { this.messageHandlerAsync += value; } remove { this.messageHandlerAsync -= value; } }

        public event Func<SentinelClient, Task> SentinelConnectionEstablished { add { this.sentinelConnectionEstablishedHandlersAsync += value; } remove { this.sentinelConnectionEstablishedHandlersAsync -= value; } }

        public Action RestartAgentProcessHandler { get; set; }

        /// <summary>
        /// Installs the update the hub delivers; set by the host.
        /// </summary>
        public Action<VersionUpdateMessage> UpdateVersionHandler { get; set; }

        public Action<SentinelLegacySessionImportRequestMessage> LegacySessionImportRequestHandler { get; set; }

        public Action<ObjectImportRequestMessage> SessionRecoverOrImportRequestHandler { get; set; }

        public Func<SessionDataReceivedAckMessage, Task> SessionDataReceivedAckHandler { get; set; }

        public SidekickTargetLookupDelegate SidekickTargetLookupHandler { get; set; }

        private void HandleSentinelClientDeletedMessage(SentinelDeletedMessage msg)
        {
            this.CloseSentinelSessions();
        }

        private void HandleDeactivateClientMessage(DeactivateClientMessage msg)
        {
            this.CloseSentinelSessions();
        }

        private void CloseSentinelSessions()
        {
            // Closes are started without being awaited, so this returns at once and their failures
            // are not seen here. Values is a snapshot, so sessions added meanwhile are skipped.
            foreach (SentinelCollectorDataAndSubscriptions session in this._sentinelCollectors.Values) _ = session._collector.CloseAsync(false);
        }

        private void HandleLndRequestMessage(LndRequestMessage msg) { this.ReportUnsupported(msg); }

        private void HandleLndStopMessage(LndStopMessage msg) { this.ReportUnsupported(msg); }

        private void HandleAdminSessionMessage(AdminSessionAppropriationMessage msg) { this.ReportUnsupported(msg); }

        private void HandleBetaEndedMessage(BetaEndedMessage msg) { this.ReportUnsupported(msg); }

        private void HandleSentinelSupportTicketMessage(SentinelSupportTicketMessage msg) { this.ReportUnsupported(msg); }

        /// <summary>
        /// Answered as a restart request is: failed without a handler or when it throws, successful
        /// once it returns.
        /// </summary>
        private void HandleUpdateVersionMessage(VersionUpdateMessage msg)
        {
            try
            {
                // Throwing here routes the missing-handler case through the catch, so the hub
                // still gets a failed result carrying the request's ID.
                if (this.UpdateVersionHandler == null) throw new InvalidOperationException(nameof(this.UpdateVersionHandler));
                this.UpdateVersionHandler(msg);
                // Success is posted only after the handler returns without throwing.
                this._sentinelClient.PostOutboundMessage(new CommandResultsMessage { Success = true, RequestId = msg.RequestId });
            }
            catch (Exception exception)
            {
                this._sentinelClient.PostOutboundMessage(new CommandResultsMessage { Success = false, RequestId = msg.RequestId, MessageResultJson = this.serializeError(exception) });
            }
        }

        private Task SentinelChangeMaghubConfigLinkAsync(SentinelChangeMaghubConfigLink msg) { this.ReportUnsupported(msg); return Task.CompletedTask; }

        private Task HandleSentinelSessionRecoverBatchHandlerAsync(BatchUpdateMessage msg) { this.ReportUnsupported(msg); return Task.CompletedTask; }

        /// <summary>
        /// Commands of hub features this agent does not carry out are answered with a failed result.
        /// </summary>
        private void ReportUnsupported(object msg)
        {
            // The error is a NotSupportedException whose message is the message type's name, such
            // as LndStopMessage. Unlike the update answer, no RequestId is set.
            this._sentinelClient.PostOutboundMessage(new CommandResultsMessage { Success = false, MessageResultJson = this.serializeError(new NotSupportedException(msg.GetType().Name)) });
        }

        private async Task HandleSidekickTargetLookupMessage(SidekickTargetLookupMessage msg)
        {
            // Without a lookup handler the request is reported unsupported; otherwise the
            // handler's answer is sent as it is.
            if (this.SidekickTargetLookupHandler == null) this.ReportUnsupported(msg);
            else await this._sentinelClient.SendOutboundMessage(await this.SidekickTargetLookupHandler(msg));
        }

        private void HandleSentinelStopSessionsSync(SentinelStopSessionsSyncMessage msg)
        {
            // Queued sends read SendNewData only when they run, so sends already waiting in a
            // queue are skipped as well.
            foreach (SentinelCollectorDataAndSubscriptions session in this._sentinelCollectors.Values) session.SendNewData = false;
        }

        private Task HandleSentinelRequestSessionListAsync(SentinelRequestSessionListMessage msg)
        {
            // The result is a JSON array of the session keys, for example ["s1","s2"].
            return this._sentinelClient.SendOutboundMessage(new CommandResultsMessage { Success = true, MessageResultJson = JsonConvert.SerializeObject(this._sentinelCollectors.Keys.ToArray()) });
        }

        private Task RecoverSessionsMessageHandlerAsync(SentinelRecoverSessionsMessage msg)
        {
            return this.DeliverPendingMessagesToMaghubAsync();
        }

        private Task HandleSendDataCommandRequestMessage(SendDataCommandRequestMessage msg)
        {
            return this.DeliverPendingMessagesToMaghubAsync();
        }

        private string serializeError(Exception exception)
        {
            // Compact JSON of an ExceptionBundle, which is the form MessageResultJson carries in
            // failed results.
            return new ExceptionBundle(exception).ToJson(Formatting.None);
        }

        private void UpdateSentinelConfiguration(string configID, string configJson, string genericPacketType)
        {
            // A null config ID is ignored, and an existing entry is replaced rather than merged.
            if (configID != null) this._configurations[configID] = (configJson, genericPacketType);
        }

        private void HandleContextException(Exception exception)
        {
            // With no ContextException subscriber, the exception is dropped.
            this.contextExceptionHandlers?.Invoke(exception);
        }

        /// <summary>
        /// The hub's messages for one session: a close message closes it.
        /// </summary>
        private async Task MaghubToSentinelMessageHandlerAsync(Collector collector, IMagnetoMessageForSession message)
        {
            // Any other message kind is ignored.
            if (message is CloseMessage closeMessage) await this.CloseAllActiveSentinelSessionsAsync(closeMessage);
        }

        /// <summary>
        /// Sends the hub the session's sample sets not sent yet, with their hosts, routes and new errors.
        /// </summary>
        private async Task SendPendingMessagesToSentinel(Collector collector)
        {
            // A collector with no hub session entry has nothing to send.
            if (!this._sentinelCollectors.TryGetValue(collector.SessionUniqueID, out SentinelCollectorDataAndSubscriptions session)) return;
            BatchUpdateMessage batch;
            List<c.SampleRecord> samples;
            IEnumerable<ExceptionBundle> bundles;
            // The series is read and the message is built under the data lock, and the send waits
            // until that lock is released.
            using (await collector.GetData().LockAsync("SendPendingMessages"))
            {
                // Only sets strictly later than LastSentTime are taken, so the last sent set is
                // never sent twice. The initial MinValue lets the first call take every set.
                samples = collector.GetData().GetSeries().GetValues().Where(sample => sample.GetDateTime() > session.LastSentTime).ToList();
                bundles = await GetExceptionBundlesAfterAsync(session.LastBundleID, collector);
                // When there is nothing new, no message is sent at all.
                if (samples.Count == 0 && !bundles.Any()) return;
                // The hosts and routes of the picked sets appear once each after Distinct,
                // alongside every picked set and bundle.
                batch = new BatchUpdateMessage
                {
                    HostUpdates = samples.SelectMany(sample => sample.GetRoute().GetHosts()).Distinct().Select(host => host.ToHostMessageData()).ToList(),
                    NewRoutes = samples.Select(sample => sample.GetRoute()).Distinct().Select(route => route.ToRouteMessageData()).ToList(),
                    NewSampleSets = samples.Select(sample => sample.ToSampleSetMessageData()).ToList(),
                    ExceptionBundles = bundles.Select(bundle => bundle.ToExceptionBundleMessageData()).ToList(),
                };
            }
            // The markers move only after the send returns; if the send throws, they stay put and
            // the next call sends the same data. For example, with 10:00:05 last sent and sets at
            // 10:00:00, 10:00:05 and 10:00:10, only 10:00:10 is sent, and it becomes the new
            // marker.
            await this.SendBatchUpdateAsync(batch);
            if (samples.Count > 0) session.LastSentTime = samples.Last().GetDateTime();
            // The bundle marker becomes the highest CloudID sent.
            if (bundles.Any()) session.LastBundleID = bundles.Max(bundle => bundle.CloudID);
        }

        private void beginBatchHandling()
        {
            this._batches = new Dictionary<Collector, CollectorBatch>();
        }

        private CollectorBatch getBatchForCollector(Collector collector)
        {
            // Creates a collector's batch on first use and returns that same batch for the rest of
            // the batch.
            if (!this._batches.TryGetValue(collector, out CollectorBatch batch)) this._batches[collector] = batch = new CollectorBatch();
            return batch;
        }

        /// <summary>
        /// Ends the batch: the data it applied is already in the collectors.
        /// </summary>
        private Task endBatchHandlingAsync(long handledCount)
        {
            // Dropping the dictionary discards every CollectorBatch made during this batch.
            this._batches = null;
            return Task.CompletedTask;
        }

        public void Dispose()
        {
            // The service's own handler is removed first, then the traced collectors'
            // subscriptions are disposed, then each session's router is removed.
            this._sentinelClient.RemoveMessageHandler(this.HandleSentinelMessages);
            lock (this._subscriptions) foreach (IDisposable subscription in this._subscriptions) subscription.Dispose();
            foreach (SentinelCollectorDataAndSubscriptions session in this._sentinelCollectors.Values) session.Dispose();
        }

        /// <summary>
        /// A per-collector record kept while a batch is handled: whether the route changed, the
        /// newest sample set, and a time for each host that has data.
        /// </summary>
        internal class CollectorBatch
        {
            public bool hasRouteChange;
            public c.SampleRecord mostRecentSampleSet;
            public Dictionary<AlertLogs.Category, DateTime> hostsWithData = new Dictionary<AlertLogs.Category, DateTime>();
        }

        /// <summary>
        /// One hub session's collector: its router for the hub's messages, the queue of its new
        /// sample sets and the queue of sends to the hub.
        /// </summary>
        private class SentinelCollectorDataAndSubscriptions : IDisposable
        {
            private readonly MagHubService owner;
            /// <summary>
            /// The session's handler on the client, added in the constructor and removed by
            /// Dispose.
            /// </summary>
            private readonly AsyncMessageReceivedHandler router;
            /// <summary>
            /// An ActionBlock runs one item at a time by default, so a session's sends never
            /// overlap and run in the order they were posted.
            /// </summary>
            private readonly ActionBlock<Func<bool, Task>> pending;
            public Collector _collector;
            public IObservable<IMagnetoMessageForSession> _magnetoActionQueue;
            public ActionBlock<c.SampleRecord> notificationQueue;
            internal DateTime LastSentTime = DateTime.MinValue;
            /// <summary>
            /// Starts at zero and is raised to the highest CloudID after each send that includes
            /// bundles.
            /// </summary>
            internal long LastBundleID;

            public SentinelCollectorDataAndSubscriptions(MagHubService owner, Collector collector, AsyncMessageReceivedHandler router)
            {
                this.owner = owner;
                this.router = router;
                this._collector = collector;
                this.pending = new ActionBlock<Func<bool, Task>>(async action =>
                {
                    try
                    {
                        await action(this.SendNewData);
                    }
                    catch (Exception exception)
                    {
                        // Catching here keeps one failed send from faulting the block, which would
                        // otherwise stop every later send for this session.
                        owner.HandleContextException(exception);
                    }
                });
                // The record itself is not passed on: each record queues a send that rereads the
                // series from LastSentTime. Three quick records queue three sends; the first takes
                // all three sets, and the other two find nothing new and return.
                this.notificationQueue = new ActionBlock<c.SampleRecord>(record => this.PostToQueuePendingMessageList(async sendNow =>
                {
                    if (sendNow) await owner.SendPendingMessagesToSentinel(collector);
                }));
                // Only a Closed status passes through, becoming a CloseMessage with the session's
                // ID, and nothing happens until something subscribes.
                this._magnetoActionQueue = collector._statusObservable.Where(status => status == CollectorStatus.Closed).Select(status => (IMagnetoMessageForSession)new CloseMessage { SessionID = collector.GetSessionID() });
                owner._sentinelClient.AddMessageHandler(router);
            }

            /// <summary>
            /// Starts false, so queued sends do nothing until it is set true.
            /// </summary>
            public bool SendNewData { get; set; }

            public Task PostToQueuePendingMessageList(Func<bool, Task> action)
            {
                return this.pending.SendAsync(action);
            }

            public void Dispose()
            {
                this.owner._sentinelClient.RemoveMessageHandler(this.router);
            }
        }
    }
}
