/*
 * Routes each message from the sentinel client to a handler chosen by its runtime type, and
 * reports whether the type was recognised. Several handlers send a CommandResultsMessage back
 * through _sentinelClient, echoing the request's RequestId with a success flag, plus the
 * serialized exception on failure. Session sync start flags matching local collectors in
 * _sentinelCollectors to send new data. It passes sessions with no local collector to the legacy
 * or regular import handler delegates, whichever are set.
 */
using Jint;
using MagHubShared;
using MagHubShared.Messaging.Messages.HubMessages;
using MagHubShared.Messaging.Messages.MagnetoMessages;
using MagHubShared.Messaging.Messages.SentinelMessages;
using MagHubShared.SessionSyncState;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Seldevel.ExceptionManagement;
using Seldevel.Utils;

namespace Seldevel.Controller
{
    public partial class MagHubService : IDisposable
    {
        /// <summary>
        /// Matches msg against the message types in order and returns true for any listed type; an
        /// unlisted type falls to default and returns false with no side effects. Cases that are
        /// awaited finish their handler before true is returned.
        /// </summary>
        private async Task<bool> HandleSentinelMessages(object msg)
        {
            switch (msg)
            {
                case SentinelDeletedMessage _msg:
                    HandleSentinelClientDeletedMessage(_msg);
                    break;
                case CreateNewSessionRequestMessage _msg:
                    CreateNewSentinelSessionAsync(_msg);
                    break;
                case LndRequestMessage _msg:
                    HandleLndRequestMessage(_msg);
                    break;
                case LndStopMessage _msg:
                    HandleLndStopMessage(_msg);
                    break;
                case AdminSessionAppropriationMessage _msg:
                    HandleAdminSessionMessage(_msg);
                    break;
                case BetaEndedMessage _msg:
                    HandleBetaEndedMessage(_msg);
                    break;
                case SentinelSupportTicketMessage _msg:
                    HandleSentinelSupportTicketMessage(_msg);
                    break;
                case VersionUpdateMessage _msg:
                    HandleUpdateVersionMessage(_msg);
                    break;
                case ClientDetailsRequestMessage _:
                    _sentinelClient.SendClientDetails();
                    break;
                case DeactivateClientMessage _msg:
                    HandleDeactivateClientMessage(_msg);
                    break;
                case SidekickTargetLookupMessage _msg:
                    await HandleSidekickTargetLookupMessage(_msg);
                    break;
                case SessionDataReceivedAckMessage _msg:
                    await HandleSentinelDataAckMessage(_msg);
                    break;
                case SentinelStartSessionsSyncMessage _msg:
                    await HandleSentinelStartSessionsSyncAsync(_msg);
                    break;
                case SentinelStopSessionsSyncMessage _msg:
                    HandleSentinelStopSessionsSync(_msg);
                    break;
                case SentinelRequestSessionListMessage _msg:
                    await HandleSentinelRequestSessionListAsync(_msg);
                    break;
                case BatchUpdateMessage _msg:
                    await HandleSentinelSessionRecoverBatchHandlerAsync(_msg);
                    break;
                case SentinelRecoverSessionsMessage _msg:
                    await RecoverSessionsMessageHandlerAsync(_msg);
                    break;
                case SentinelChangeMaghubConfigLink _msg:
                    await SentinelChangeMaghubConfigLinkAsync(_msg);
                    break;
                case HeartbeatMessage _:
                    // A heartbeat is answered straight away with a pong stamped with the current
                    // UTC time, converted by ToUnixTime into the millisecond field.
                    await _sentinelClient.SendOutboundMessage(new HeartbeatPongMessage
                    {
                        UnixTimestampInMS = DateTime.UtcNow.ToUnixTime(),
                    });
                    break;
                case NetworkInterfaceDataRequest _msg:
                    // The request id is passed through so the network interface data can be tied
                    // back to this request.
                    _sentinelClient.SendSentinelNetworkInterfaceData(_msg.RequestId);
                    break;
                case SendDataCommandRequestMessage _msg:
                    await HandleSendDataCommandRequestMessage(_msg);
                    break;
                case RestartAgentProcessRequest _msg:
                    await HandleRestartAgentProcessRequest(_msg);
                    break;
                default:
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Replies with success only when the restart delegate returns without throwing; any
        /// exception, including the one raised for a missing delegate, produces a failure reply
        /// instead.
        /// </summary>
        async Task HandleRestartAgentProcessRequest(RestartAgentProcessRequest restartAgentRequest)
        {
            try
            {
                // Throwing here rather than silently skipping sends the missing delegate down the
                // catch path, so the sender gets a failure result with the error text.
                if (RestartAgentProcessHandler == null)
                    throw new Exception("Restart Agent Process handler is not yet set in sentinel core!");

                this.RestartAgentProcessHandler?.Invoke();

                await _sentinelClient.SendOutboundMessage(new CommandResultsMessage
                {
                    Success = true,
                    RequestId = restartAgentRequest.RequestId,
                });
            }
            catch (Exception exception)
            {
                // The error callback runs before the failure reply is sent; if the callback is
                // null it is skipped.
                restartAgentErrorHandler?.Invoke(exception);

                await _sentinelClient.SendOutboundMessage(new CommandResultsMessage
                {
                    Success = false,
                    RequestId = restartAgentRequest.RequestId,
                    MessageResultJson = serializeError(exception),
                });
            }
        }

        /// <summary>
        /// Runs two parallel passes and returns only after both Parallel.ForEach calls complete,
        /// since they block until done. For example, with local collectors for sessions A and B and
        /// a message listing A and C, A's collector gets SendNewData set and C goes to an import
        /// handler. B is left unchanged.
        /// </summary>
        async Task HandleSentinelStartSessionsSyncAsync(SentinelStartSessionsSyncMessage msg)
        {
            List<SentinelSessionSyncState> sessionsToStart = msg.SessionStatesOfAllMonitoredSessions;

            List<string> sessionsStarted = new List<string>();

            Parallel.ForEach(_sentinelCollectors, (sentinelCollectorsAndSessionsKVP) =>
            {
                // Collectors are matched on SessionID, but the SessionUniqueID of the first
                // matching state is what gets recorded as started.
                var foundKvp = sessionsToStart.FirstOrDefault(s => s.SessionID == sentinelCollectorsAndSessionsKVP.Value._collector.GetSessionID());

                if (foundKvp != null)
                {
                    // Parallel iterations add to this shared List concurrently, so each Add is
                    // done under a lock on the list itself.
                    lock (sessionsStarted)
                    {
                        sessionsStarted.Add(foundKvp.SessionUniqueID);
                    }
                    sentinelCollectorsAndSessionsKVP.Value.SendNewData = true;
                }
            });

            // The Where is lazy, so it is evaluated during the second loop, after the first loop
            // has finished filling sessionsStarted; each check is a linear Contains over that
            // list.
            var sessionsNotFoundLocally = sessionsToStart.Where(s => !sessionsStarted.Contains(s.SessionUniqueID));


            Parallel.ForEach(sessionsNotFoundLocally, (sessionToAdd) =>
            {
                // Legacy sessions go only to the legacy import delegate, and the return ends this
                // iteration so they never reach the regular import request.
                if (sessionToAdd.IsLegacy)
                {
                    this.LegacySessionImportRequestHandler?.Invoke(new SentinelLegacySessionImportRequestMessage
                    {
                        LegacySessionID = sessionToAdd.SessionID,
                        LegacySessionUniqueID = sessionToAdd.SessionUniqueID,
                        LegacySessionTitle = sessionToAdd.UserFormedTitle,
                    });

                    return;
                }

                // With no delegate set, a non-legacy session missing locally is ignored.
                this.SessionRecoverOrImportRequestHandler?.Invoke(new ObjectImportRequestMessage
                {
                    SessionID = sessionToAdd.SessionID,
                    SessionUniqueID = sessionToAdd.SessionUniqueID,
                    SessionTitle = sessionToAdd.UserFormedTitle,
                });
            });
        }

        /// <summary>
        /// Awaits the ack delegate when one is set, then replies with success; an exception from
        /// the delegate or from the success send goes to the same error callback used for restarts
        /// and produces a failure reply carrying the request id.
        /// </summary>
        async Task HandleSentinelDataAckMessage(SessionDataReceivedAckMessage msg)
        {
            try
            {
                if (SessionDataReceivedAckHandler != null)
                    await SessionDataReceivedAckHandler(msg);

                await _sentinelClient.SendOutboundMessage(new CommandResultsMessage
                {
                    Success = true,
                    RequestId = msg.RequestId,
                });
            }
            catch (Exception exception)
            {
                restartAgentErrorHandler?.Invoke(exception);

                await _sentinelClient.SendOutboundMessage(new CommandResultsMessage
                {
                    Success = false,
                    MessageResultJson = serializeError(exception),
                    RequestId = msg.RequestId,
                });
            }
        }
    }
}
