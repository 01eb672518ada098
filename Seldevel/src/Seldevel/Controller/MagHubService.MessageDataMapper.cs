/*
 * Turns record objects (hosts, exception bundles, routes, sample sets and comments) into the
 * message data objects sent through the messaging layer, using one extension method per record
 * type. Each method reads the record through its getters and copies the values into a new message
 * object. Most methods also convert the value types: IP address to string, date to Unix time,
 * latencies to raw bytes, trace interval to whole milliseconds. The same source also declares a
 * lookup delegate and two plain data holders: a per-session sync state entry and the client
 * settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Seldevel.Utils;
using Seldevel.Licensing;
using Seldevel.Model;
using MagHubShared.Messaging.Messages;
using MagHubShared;
using Jint;
using System.Collections.Concurrent;
using MagHubClient;
using System.Reflection;

namespace Seldevel.Controller
{
    public partial class MagHubService : IDisposable
    {
        /// <summary>
        /// Asynchronous handler that takes a target lookup request message and completes with the
        /// matching lookup result message.
        /// </summary>
        public delegate Task<MagHubShared.Messaging.Messages.SentinelMessages.SidekickTargetLookupResultMessage> SidekickTargetLookupDelegate(MagHubShared.Messaging.Messages.HubMessages.SidekickTargetLookupMessage args);
    }
    [Obfuscation(ApplyToMembers = true)]
    public class MagnetoSessionSyncStateEntry
    {
        public string MagnetoUniqueID { get; set; }
        public long SentinelID { get; set; }
        public long SessionID { get; set; }
        public MagHubShared.SessionSyncState.MagnetoSessionSyncState SessionSyncState { get; set; }
    }
}
namespace App.Errors
{
    public static class MessageDataMapper
    {
        /// <summary>
        /// Maps a host record; the IP address is sent as its string form.
        /// </summary>
        public static MagHubShared.Messaging.Messages.SentinelMessages.HostMessageData ToHostMessageData(this AlertLogs.Category host)
        {
            var data = new MagHubShared.Messaging.Messages.SentinelMessages.HostMessageData()
            {
                ObjectID = host.GetObjectID(),
                HostID = host.HostID,
                IPAddress = host.IPAddress.ToString(),
                Hostname = host.HostName,
                Alias = host.AliasName
            };
            return data;
        }
        public static MagHubShared.Messaging.Messages.SentinelMessages.ExceptionBundleMessageData ToExceptionBundleMessageData(this Seldevel.ExceptionManagement.ExceptionBundle bundle)
        {
            // The object ID is taken from the bundle's CloudID rather than a GetObjectID call, and
            // the JSON is written with Formatting.None, so it carries no indentation or line
            // breaks.
            var data = new MagHubShared.Messaging.Messages.SentinelMessages.ExceptionBundleMessageData()
            {
                ObjectID = bundle.CloudID,
                ExceptionBundleJson = bundle.ToJson(Newtonsoft.Json.Formatting.None)
            };

            return data;
        }
        public static MagHubShared.Messaging.Messages.SentinelMessages.RouteMessageData ToRouteMessageData(this c.RouteRecord route)
        {
            // The route is sent as its own ID plus the IDs of its hosts, not the host records
            // themselves.
            var data = new MagHubShared.Messaging.Messages.SentinelMessages.RouteMessageData()
            {
                ObjectID = route.GetObjectID(),
                HostIDs = route.GetHosts().GetHostIDs()
            };
            return data;
        }
        public static MagHubShared.Messaging.Messages.SentinelMessages.SampleSetMessageData ToSampleSetMessageData(this c.SampleRecord sampleSet)
        {
            // Only the values of the latency collection are sent; its keys are dropped.
            var values = sampleSet.GetLatencies().Values.ToArray();
            // The buffer is sized at four bytes per value, so three latencies give a 12-byte
            // array.
            var data = new byte[values.Length * 4];
            // Buffer.BlockCopy copies the array's raw memory, so the bytes keep the machine's byte
            // order and no per-value conversion takes place.
            Buffer.BlockCopy(values, 0, data, 0, data.Length);

            // The trace interval is rounded up to whole milliseconds, so 1500.2 ms becomes 1501;
            // the route is referenced only by its object ID.
            var msg = new MagHubShared.Messaging.Messages.SentinelMessages.SampleSetMessageData()
            {
                ObjectID = sampleSet.GetObjectID(),
                SampleSetDateTime = sampleSet.GetDateTime().ToUnixTime(),
                IsStartTrace = sampleSet.IsStartTrace(),
                Latencies = data,
                RouteID = sampleSet.GetRoute().GetObjectID(),
                TraceInterval = (uint)Math.Ceiling(sampleSet.GetTraceInterval().TotalMilliseconds)
            };

            return msg;
        }
        public static MagHubShared.Messaging.Messages.SentinelMessages.CommentMessageData ToCommentMessageData(this AlertLogs.CommentRecord comment)
        {
            // Uses the same Unix-time conversion as the sample set mapping, so both kinds of
            // message carry their dates in one form.
            var data = new MagHubShared.Messaging.Messages.SentinelMessages.CommentMessageData()
            {
                CommentID = comment.GetCommentID(),
                CommentValue = comment.GetValue(),
                DateTime = comment.GetDateTime().ToUnixTime(),
                ObjectID = comment.GetObjectID()
            };
            return data;
        }
    }
}
namespace Seldevel.Controller
{
    [Obfuscation(ApplyToMembers = true)]
    public class MagHubClientSettings
    {
        /// <summary>
        /// Starts as an empty list, so a newly constructed settings object never has a null list.
        /// </summary>
        public List<ClientSentinelInfo> SentinelInfos { get; set; } = new List<ClientSentinelInfo>();
        public long LastSentinelExceptionBundleID { get; set; }
    }
}
