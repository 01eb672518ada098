// Stand-in for the cloud hub's shared library: the hub-to-sentinel messages the program handles,
// as plain data with only the members the program uses.
using System.Collections.Generic;
using MagHubShared.SessionSyncState;

namespace MagHubShared.Messaging.Messages.HubMessages
{
    public class SentinelDeletedMessage { }
    public class LndRequestMessage { }
    public class LndStopMessage { }
    public class AdminSessionAppropriationMessage { }
    public class BetaEndedMessage { }
    public class SentinelSupportTicketMessage { }
    public class ClientDetailsRequestMessage { }
    public class DeactivateClientMessage { }
    public class SidekickTargetLookupMessage { }
    public class SentinelStopSessionsSyncMessage { }
    public class SentinelRequestSessionListMessage { }
    public class SentinelRecoverSessionsMessage { }
    public class SentinelChangeMaghubConfigLink { }
    public class HeartbeatMessage { }
    public class SendDataCommandRequestMessage { }

    public class CreateNewSessionRequestMessage
    {
        public string ConfigID { get; set; }
        public string ConfigJson { get; set; }
        public string GenericPacketType { get; set; }
        public string TargetDescription { get; set; }
        public uint TraceInterval { get; set; }
        public long SessionID { get; set; }
        public string SessionUniqueID { get; set; }
        public string RequestUniqueID { get; set; }
        public long SentinelID { get; set; }
        public string SentinelUniqueID { get; set; }
        public string MagnetoUniqueID { get; set; }
    }

    public class SessionDataReceivedAckMessage
    {
        public string RequestId { get; set; }
    }

    public class NetworkInterfaceDataRequest
    {
        public string RequestId { get; set; }
    }

    public class RestartAgentProcessRequest
    {
        public string RequestId { get; set; }
    }

    /// <summary>
    /// The hub's command to install a new version: the zipped app bundle it delivers.
    /// </summary>
    public class VersionUpdateMessage
    {
        public string RequestId { get; set; }
        public string Version { get; set; }
        public byte[] Bundle { get; set; }
    }

    public class SentinelStartSessionsSyncMessage
    {
        public List<SentinelSessionSyncState> SessionStatesOfAllMonitoredSessions { get; set; }
    }

    public class SentinelLegacySessionImportRequestMessage
    {
        public long LegacySessionID { get; set; }
        public string LegacySessionUniqueID { get; set; }
        public string LegacySessionTitle { get; set; }
    }

    public class ObjectImportRequestMessage
    {
        public long SessionID { get; set; }
        public string SessionUniqueID { get; set; }
        public string SessionTitle { get; set; }
    }
}
