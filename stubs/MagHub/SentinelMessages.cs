// Stand-in for the cloud hub's shared library: the sentinel-to-hub messages and the session data
// records, as plain data with only the members the program uses.
using System.Collections.Generic;

namespace MagHubShared.Messaging.Messages.SentinelMessages
{
    public class HeartbeatPongMessage
    {
        public long UnixTimestampInMS { get; set; }
    }

    public class CommandResultsMessage
    {
        public bool Success { get; set; }
        public string RequestId { get; set; }
        public string MessageResultJson { get; set; }
    }

    public enum SessionRefusedReason
    {
        None,
        Other,
    }

    public class CreateNewSessionResultMessage
    {
        public long SessionID { get; set; }
        public string RequestUniqueID { get; set; }
        public long SentinelID { get; set; }
        public string SentinelUniqueID { get; set; }
        public string SessionUniqueID { get; set; }
        public string MagnetoUniqueID { get; set; }
        public string ErrorMessage { get; set; }
        public SessionRefusedReason RefusedReason { get; set; }
        public bool Successful { get; set; }
        public string TargetHostname { get; set; }
        public string TargetIPAddress { get; set; }
    }

    public class SidekickTargetLookupResultMessage { }

    public class HostMessageData
    {
        public long ObjectID { get; set; }
        public int HostID { get; set; }
        public string IPAddress { get; set; }
        public string Hostname { get; set; }
        public string Alias { get; set; }
    }

    public class RouteMessageData
    {
        public long ObjectID { get; set; }
        public int[] HostIDs { get; set; }
    }

    public class SampleSetMessageData
    {
        public long ObjectID { get; set; }
        public long SampleSetDateTime { get; set; }
        public bool IsStartTrace { get; set; }
        public byte[] Latencies { get; set; }
        public long RouteID { get; set; }
        public uint TraceInterval { get; set; }
    }

    public class CommentMessageData
    {
        public long CommentID { get; set; }
        public string CommentValue { get; set; }
        public long DateTime { get; set; }
        public long ObjectID { get; set; }
        public bool Deleted { get; set; }
    }

    public class ExceptionBundleMessageData
    {
        public long ObjectID { get; set; }
        public string ExceptionBundleJson { get; set; }
    }

    public class BatchUpdateMessage
    {
        public List<HostMessageData> HostUpdates { get; set; }
        public List<RouteMessageData> NewRoutes { get; set; }
        public List<SampleSetMessageData> NewSampleSets { get; set; }
        public List<CommentMessageData> CommentUpdates { get; set; }
        public List<ExceptionBundleMessageData> ExceptionBundles { get; set; }
    }
}
