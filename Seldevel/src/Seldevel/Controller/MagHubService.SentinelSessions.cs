/*
 * Handles the sentinel side of collector sessions: creating a session when a create request
 * arrives, routing each collector's outbound messages to the Magneto outbox, pushing pending
 * messages, and closing sessions by ID. CreateNewSentinelSessionAsync resolves the target, creates
 * the trace through a delegate, registers sync state and replies with a result message; each
 * failure it catches is answered with Successful = false rather than rethrown. Per-session data
 * lives in _sentinelCollectors, keyed by SessionUniqueID, and the subscription, pending-delivery
 * and close methods all look up or iterate that shared dictionary. SendBatchUpdateAsync throws
 * SentinelUnavailableException when there is no connected client, and the pending-delivery loop
 * ignores that exception type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;
using A;
using AlertLogs;
using App.Errors;
using App.Exceptions;
using baa;
using MagHubClient;
using MagHubShared.Messaging.Messages.HubMessages;
using MagHubShared.Messaging.Messages.MagnetoMessages;
using MagHubShared.Messaging.Messages.SentinelMessages;
using MagHubShared.SessionSyncState;
using Measurements;
using Seldevel.ExceptionManagement;

namespace Seldevel.Controller
{
    [Obfuscation(ApplyToMembers = true)]
    public partial class MagHubService : IDisposable
    {
        
        /// <summary>
        /// Because this is async void, callers cannot await it or observe its failures. The outer
        /// catch therefore turns any exception into a failed CreateNewSessionResultMessage, and a
        /// failure while sending that reply goes to HandleContextException.
        /// </summary>
        public async void CreateNewSentinelSessionAsync(CreateNewSessionRequestMessage msg)
        {
            try
            {
                string configId = msg.ConfigID;

                // update Configuration File
                UpdateSentinelConfiguration(msg.ConfigID, msg.ConfigJson, msg.GenericPacketType);

                var target = ResolveOptions.Parse(msg.TargetDescription, false);
                // A DNS lookup is made only when the parsed address is unresolved; an address that
                // is already resolved goes straight to trace creation.
                if (AddressValidator.IsUnresolved(target.ResolvedIPAddress))
                {
                    try
                    {
                        IPAddress resolvedIP = await TargetResolver.ResolveIPAddress(_dnsResolver, target);
                        target.SetResolvedIP(resolvedIP);
                    }
                    catch (Exception e)
                    {
                        // On a resolution failure the reply carries the hostname plus the
                        // exception text. The method then returns before any trace or sync state
                        // exists, so nothing needs undoing.
                        _sentinelClient?.PostOutboundMessage(new CreateNewSessionResultMessage()
                        {
                            SessionID = msg.SessionID,
                            RequestUniqueID = msg.RequestUniqueID,
                            SentinelID = msg.SentinelID,
                            SentinelUniqueID = msg.SentinelUniqueID,
                            SessionUniqueID = msg.SessionUniqueID,
                            MagnetoUniqueID = msg.MagnetoUniqueID,
                            ErrorMessage = "Hostname: " + target.Host + ErrorMessages.NewLineMessage + e.Message,
                            RefusedReason = SessionRefusedReason.Other,
                            Successful = false
                        });
                        return;
                    }
                }

                // The trace receives the session unique ID with
                // ErrorMessages.PlatformSessionIDSpace removed. The sync state, the reply and the
                // _sentinelCollectors lookup below all keep the unchanged msg.SessionUniqueID.
                var newTrace = await _createNewTraceDelegateAsync(
                                   msg.TargetDescription,
                                   target.ResolvedIPAddress,
                                   target.Host,
                                   configId,
                                   TimeSpan.FromMilliseconds(msg.TraceInterval),
                                   msg.SessionUniqueID.Replace(ErrorMessages.PlatformSessionIDSpace, string.Empty),
                                   msg.SessionID,
                                   CollectorMode.Sentinel,
                                   null,
                                   msg.SentinelUniqueID,
                                   msg.SentinelID,
                                   false,
                                   0L
                                   );

                // Sync state is registered only after trace creation has succeeded; an exception
                // thrown by the delegate skips this step and goes to the outer catch.
                _sentinelClient?.AddSessionSyncState(new SentinelSessionSyncState()
                {
                    SentinelID = msg.SentinelID,
                    SessionID = msg.SessionID,
                    SessionUniqueID = msg.SessionUniqueID,
                    OriginalTarget = msg.TargetDescription,
                });

                // The success reply reports the host and IP actually used, which is the resolved
                // IP when a lookup was needed.
                _sentinelClient?.PostOutboundMessage(new CreateNewSessionResultMessage()
                {
                    SessionID = msg.SessionID,
                    RequestUniqueID = msg.RequestUniqueID,
                    SentinelUniqueID = msg.SentinelUniqueID,
                    SentinelID = msg.SentinelID,
                    SessionUniqueID = msg.SessionUniqueID,
                    MagnetoUniqueID = msg.MagnetoUniqueID,
                    TargetHostname = target.Host,
                    TargetIPAddress = target.ResolvedIPAddress.ToString(),
                    Successful = true,
                });

                // Tell the Status Monitor to send New Data immediately
                if (_sentinelCollectors.TryGetValue(msg.SessionUniqueID, out var sentinelSessionData))
                {
                    // If no collector entry exists under this key, the flag is simply not set and
                    // no error is raised.
                    sentinelSessionData.SendNewData = true;
                }
            }
            catch (Exception e)
            {
                try
                {
                    logSilentExceptionHandlers?.Invoke(e);
                    _sentinelClient?.PostOutboundMessage(new CreateNewSessionResultMessage()
                    {
                        SessionID = msg.SessionID,
                        RequestUniqueID = msg.RequestUniqueID,
                        SentinelID = msg.SentinelID,
                        SentinelUniqueID = msg.SentinelUniqueID,
                        SessionUniqueID = msg.SessionUniqueID,
                        MagnetoUniqueID = msg.MagnetoUniqueID,
                        ErrorMessage = e.Message,
                        RefusedReason = SessionRefusedReason.Other,
                        Successful = false
                    });
                }
                catch (Exception ie)
                {
                    HandleContextException(ie);
                }
            }
        }

        internal async Task CloseAllActiveSentinelSessionsAsync(CloseMessage closeMsg)
        {
            foreach (var sess in _sentinelCollectors)
            {
                // Collectors are closed one after another, each CloseAsync awaited before the next
                // match. A null closeMsg makes the left side null.
                if (closeMsg?.SessionID == sess.Value._collector.SessionID)
                {
                    await sess.Value._collector.CloseAsync(false);
                }
            }
        }

 
        #region Create and maintain connection to the MagHub Command Bus.
        /// <summary>
        /// Returns one CompositeDisposable that holds the config subscription, the close-monitor
        /// subscription and the notification-queue subscription, so the caller can release all
        /// three together after the collector closes.
        /// </summary>
        private IDisposable CreateSentinelCollectorSubscriptions(Collector cltr)
        {
            // Build a message router that will plumb commands directly to the 
            // collector relevant to this session.
            AsyncMessageReceivedHandler magentoToSentinelMessageRouter = async msg =>
            {
                // Returning true marks the message as handled by this collector, which happens
                // only when its SessionID matches. Any other message, or a message for another
                // session, returns false and is left unhandled here.
                if (msg is IMagnetoMessageForSession sessionMessage && sessionMessage.SessionID == cltr.SessionID)
                {
                    await MaghubToSentinelMessageHandlerAsync(cltr, sessionMessage);
                    return true;
                }
                else
                {
                    return false;
                }
            };

            // Create collector-specific message queues for quick responses to notification events
            var collectorMessageData = _sentinelCollectors.GetOrAdd(cltr.SessionUniqueID, f => new SentinelCollectorDataAndSubscriptions(this, cltr, magentoToSentinelMessageRouter)
            );

            // Requires that the collector has both a session unique ID and a sentinel unique ID. A
            // throw inside Select ends the configSubscription pipeline with an error, so no later
            // messages from this collector are forwarded.
            IMagnetoMessageForSession ValidateCommand(IMagnetoMessageForSession msg)
            {
                if (string.IsNullOrEmpty(cltr.SessionUniqueID))
                {
                    throw new Exception(ErrorMessages.SessionSyncStateDataIsNUll);
                }

                if (string.IsNullOrEmpty(cltr.SentinelUniqueID))
                {
                    throw new Exception(ErrorMessages.NetSyncStateStateDataIsNull);
                }

                return msg;
            }

            void ForwardToMagneto(IMagnetoMessageForSession msg)
            {
                // Posts to the Magneto client's outbox dataflow queue rather than sending
                // directly.
                _magnetoClient.MagnetoMessageOutboxQueue.Post(msg);
            }

            // post messages from collector to magneto
            IDisposable configSubscription = collectorMessageData._magnetoActionQueue.Select(ValidateCommand).Subscribe(ForwardToMagneto);


            // Declared before Unsubscribe so that the local function can capture it; it is
            // assigned on the Subscribe line below.
            IDisposable commandSubscription = default;

            Task Unsubscribe(Collector c, bool all)
            {
                commandSubscription.Dispose();
                return Task.CompletedTask;
            }

            // When the collector's status stream reports a close, Unsubscribe disposes this same
            // subscription, so the close monitor removes itself.
            commandSubscription = collectorMessageData._collector._statusObservable.OnCloseMonitor(Unsubscribe).Subscribe();

            return new CompositeDisposable
            {
                configSubscription,
                commandSubscription,
                collectorMessageData._collector.SubscribeQueue(collectorMessageData.notificationQueue),
             }; // dispose these after object is closed.
        }

        /// <summary>
        /// For each collector, queues a delegate on that collector's pending-message list. The
        /// delegate sends only while the sentinel client is connected and the collector is not
        /// Closed.
        /// </summary>
        private async Task DeliverPendingMessagesToMaghubAsync()
        {
            // initializes the queue with all
            foreach (var instance in _sentinelCollectors)
            {
                var cltr = instance.Value._collector;
                await instance.Value.PostToQueuePendingMessageList(async sendNow =>
                {
                    try
                    {
                        if (_sentinelClient?.IsConnected == true && cltr.Status != CollectorStatus.Closed)
                        {
                            await SendPendingMessagesToSentinel(cltr);
                        }
                    }
                    catch (SentinelUnavailableException)
                    {
                    }
                    catch (Exception ie)
                    {
                        // Other failures are wrapped with the session unique ID in the message and
                        // the original as inner exception, then passed to
                        // contextExceptionHandlers, so one collector's failure does not stop the
                        // loop.
                        contextExceptionHandlers?.Invoke(new Exception(ErrorMessages.NetSyncStatePushErrorException + cltr.SessionUniqueID + ErrorMessages.NewLineMessage + ie.Message, ie));
                    }
                });
            }
        }
        #endregion

        /// <summary>
        /// Keeps only bundles whose CloudID is strictly greater than cloudID. For example, cloudID
        /// 5 with bundles 4, 5, 6 and 7 returns 6 and 7, and no bundles returns an empty list.
        /// ReleaseAsync runs after the read has been filtered.
        /// </summary>
        private static async Task<IEnumerable<ExceptionBundle>> GetExceptionBundlesAfterAsync(long cloudID, Collector cltr)
        {
            var bundles = await cltr.ExceptionManager.GetExceptionBundlesAsync();

            var filteredBundles = new List<ExceptionBundle>();
            if (bundles.Any())
            {
                filteredBundles = bundles.Where(x => x.CloudID > cloudID).ToList();
            }

            await cltr.ExceptionManager.ReleaseAsync();

            return filteredBundles;
        }

        private async Task SendBatchUpdateAsync(BatchUpdateMessage msg)
        {
            // Throws instead of queuing when the client is null or disconnected. With a null
            // client the ID part of the message concatenates as empty.
            if (_sentinelClient == null || !_sentinelClient.IsConnected)
            {
                throw new SentinelUnavailableException(ErrorMessages.SentinelNotConnectedPrefix + _sentinelClient?.SentinelUniqueID + ErrorMessages.SentinelNotConnectedSuffix);
            }

            await _sentinelClient.SendOutboundMessage(msg);
        }
    }
}
