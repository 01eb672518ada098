/*
 * Applies hub messages to a collector's local model and returns how many messages were applied.
 * The messages can be hosts, routes, latency sample sets, comments or exception bundles. A batch
 * message is unpacked by calling the handler again for each part, in a fixed order. Only the
 * top-level call opens and closes batch handling, so the route-change flag, latest sample set and
 * host timestamps gathered in the per-collector batch are passed on once for the whole batch.
 * Changes to the route and sample-set stores happen under the collector data lock. Errors are
 * tagged with the machine name and passed to HandleContextException instead of being thrown. Two
 * small methods pass state-change notifications on to optional handlers.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using AlertLogs;
using App.Exceptions;
using C;
using c;
using MagHubShared.Messaging.Messages.SentinelMessages;
using Seldevel.Model;
using Seldevel.Utils;

namespace Seldevel.Controller
{
    public partial class MagHubService : IDisposable
    {
        /// <summary>
        /// Returns the number of leaf messages applied, added up across nested batch parts. When a
        /// part fails, its exception is reported and the count gathered so far is still returned.
        /// </summary>
        public async Task<long> MagnetoMessageDataHandlerAsync(Collector collector, object msg, bool topLevel)
        {
            var results = 0L;

            // A closed collector handles nothing and reports a count of 1 without starting batch
            // handling, so there is no matching end call to make.
            if (collector.Status == CollectorStatus.Closed) return 1L;

            // Only the outermost call brackets the work with begin/end batch handling. Nested
            // calls pass false, so the end step runs once with the total count.
            if (topLevel) beginBatchHandling();
            try
            {
                try
                {
                    if (msg is HostMessageData hostMessage)
                    {
                        var stopwatch = Stopwatch.StartNew();

                        // A null result means the host is not yet known locally, and the else
                        // branch creates it.
                        var existingHost = collector.GetHosts().GetHostByHostID(hostMessage.HostID);
                        var hostAddress = IPAddress.Parse(hostMessage.IPAddress);

                        if (existingHost != null)
                        {
                            // The host ID is copied in only while GetHubHostID() is still 0, and only in
                            // Magneto mode.
                            if (existingHost.GetHubHostID() == 0 && collector.Mode == CollectorMode.Magneto)
                            {
                                existingHost.SetHubHostID(hostMessage.HostID);
                                // The assignment is logged for every host ID except 1.
                                if (existingHost.HostID != 1)
                                {
                                    Console.WriteLine(
                                        $"{collector.GetMachineName()} assigning {existingHost.HostID} to {existingHost}");
                                }
                            }

                            // Host ID 1 is treated as the collector's target. When its reported
                            // address is new for the existing host, the collector's target address
                            // is updated before the names are refreshed.
                            if (hostMessage.HostID == 1 && !existingHost.HasAddress(hostAddress))
                            {
                                await collector.SetTargetAddressAsync(hostAddress, ResolveOptions.Parse(collector.GetTarget(), false));
                            }

                            await collector.GetHosts().SetAliasNameAsync(existingHost, hostMessage.Alias);
                            await collector.GetHosts().SetDnsHostNameAsync(existingHost, hostMessage.Hostname);

                            existingHost.SetObjectID(hostMessage.ObjectID);
                            // HostID is overwritten with the message value after the hub ID check
                            // above, so an existing host always ends up carrying the ID sent by
                            // the hub.
                            existingHost.HostID = hostMessage.HostID;

                            stopwatch.Stop();
                            // Setup is logged only when it takes more than 150 ms.
                            if (stopwatch.Elapsed.TotalMilliseconds > 150)
                            {
                                Console.WriteLine(
                                    $"{collector.GetMachineName()} Existing host setup time for {hostMessage.HostID}: {stopwatch.Elapsed.TotalMilliseconds}");
                            }
                        }
                        else
                        {
                            // A host seen for the first time gets its hub host ID set right away,
                            // so the zero check in the branch above does not apply to it later.
                            var newHost = new Category(hostMessage.HostID, hostMessage.Hostname, hostAddress, hostMessage.Alias);
                            newHost.SetObjectID(hostMessage.ObjectID);
                            newHost.SetHubHostID(hostMessage.HostID);
                            collector.GetHosts().AddHostWithKnownID(newHost);
                            stopwatch.Stop();
                            if (stopwatch.Elapsed.TotalMilliseconds > 150)
                            {
                                Console.WriteLine(
                                    $"{collector.GetMachineName()} New host setup time for {hostMessage.HostID}: {stopwatch.Elapsed.TotalMilliseconds}");
                            }
                        }

                        results++;
                    }
                    else if (msg is RouteMessageData routeMessage)
                    {
                        // Each host ID is looked up in the local host list in message order. The
                        // hosts should therefore already be known, which is why batch parts apply
                        // host updates before routes.
                        var hosts = routeMessage.HostIDs.Select(collector.GetHosts().GetHostByHostID).ToArray();
                        var route = new RouteRecord(hosts);
                        route.SetObjectID(routeMessage.ObjectID);
                        route.SetSynced(true);
                        // The network set ID is set from the route's ObjectID, the same value as
                        // the object ID.
                        route.SetNetworkSetID(routeMessage.ObjectID);

                        using (await collector.GetData().LockAsync("AssignNewRoute"))
                        {
                            collector.GetData().GetRoutes().Add(route);
                        }

                        // Marks the shared batch, so the end of top-level batch handling can see
                        // that routes changed.
                        var batch = getBatchForCollector(collector);
                        batch.hasRouteChange = true;
                        results++;
                    }
                    else if (msg is SampleSetMessageData sampleSetMessage)
                    {
                        RouteRecord route;
                        using (await collector.GetData().LockAsync("LookForRoutesThatExist"))
                        {
                            // The lookup and the fallback fetch both run while the data lock is
                            // held, so no other handler can add routes in between.
                            route = collector.GetData().GetRoutes().Find(sampleSetMessage.RouteID);
                            if (route == null)
                            {
                                // When the route is not in the local store, GetNetworkSets() is asked for it.
                                // If it is still missing, the exception is caught below and
                                // nothing is counted for this message.
                                route = await collector.GetNetworkSets().FetchRouteAsync(collector.GetData(), collector.GetHosts(), sampleSetMessage.RouteID);
                                if (route == null)
                                    throw new Exception(
                                        $"Route with object ID {sampleSetMessage.RouteID} cannot be found. Most recent NetworkSet version: {collector.GetNetworkSets().GetLatestVersion()}");
                            }
                        }

                        // Intervals over ten minutes are read as ticks and turned into milliseconds.
                        // For example, 600,000,000 becomes 60,000 ms, which is one minute.
                        var traceInterval = TimeSpan.FromMilliseconds(sampleSetMessage.TraceInterval);
                        if (traceInterval.TotalMinutes > 10.0)
                            traceInterval = TimeSpan.FromMilliseconds(sampleSetMessage.TraceInterval / TimeSpan.TicksPerMillisecond);

                        // Each latency is 4 bytes, the size of a float. For example, a 12-byte
                        // payload gives 3 floats, which should match a route with 3 hops.
                        var floatArray = new float[sampleSetMessage.Latencies.Length / 4];
                        var messageNotSameSizeAsExpected = floatArray.Length != route.GetHops().Count();

                        // The raw bytes are copied straight into the float array, so the byte
                        // order is whatever the sender wrote.
                        Buffer.BlockCopy(sampleSetMessage.Latencies, 0, floatArray, 0, sampleSetMessage.Latencies.Length);

                        // On a size mismatch, only the last reported value is kept, in the last
                        // slot. Every earlier slot gets FloatChecks.NoReading, so the array length
                        // matches the route again.
                        if (messageNotSameSizeAsExpected)
                        {
                            //Could not fix, but protected from index out of bound exception. Scenario where HostIDs get mixed up. 
                            var lastValue = floatArray[floatArray.Length - 1];
                            var arraySize = route.GetHops().Count();
                            floatArray = new float[arraySize];
                            for (var i = 0; i < arraySize; i++)
                                if (i == arraySize - 1)
                                    floatArray[i] = lastValue;
                                else
                                    floatArray[i] = FloatChecks.NoReading;
                        }

                        // The sample set time comes from the Unix timestamp. The same raw
                        // timestamp then becomes the object ID.
                        var sampleSet = new SampleRecord(sampleSetMessage.IsStartTrace,
                            sampleSetMessage.SampleSetDateTime.FromUnixTime(), traceInterval, route);
                        sampleSet.SetSynced(true);
                        sampleSet.SetObjectID(sampleSetMessage.SampleSetDateTime);

                        // A sample set more than one second older than now is logged, but only for
                        // the machine names listed below.
                        if (DateTime.UtcNow - sampleSet.GetDateTime() > TimeSpan.FromSeconds(1.0))
                        {
                            switch (collector.GetMachineName())
                            {
                                case "iMac Pro 2018":
                                case "iMac Pro":
                                case "Mac Pro":
                                case "MBP 2018":
                                case "MBP_LA":
                                case "MacBook Pro":
                                case "iMac 27 5K 2012":
                                    Console.WriteLine(
                                        $"{collector.GetMachineName()} has an old sample set of {sampleSet.GetDateTime()}");
                                    break;
                            }
                        }

                        var index = 0;
                        // Values are assigned in the enumeration order of route.GetHops(). After the
                        // resize above, the array length equals that count, so the index stays in
                        // range.
                        foreach (var pair in route.GetHops())
                        {
                            // Latencies are keyed by each hop's Key, not by position, so they line
                            // up with the route's own hop keys.
                            sampleSet.GetLatencies()[pair.Key] = floatArray[index];
                            index++;
                        }

                        using (await collector.GetData().LockAsync("AssignNewSampleSet"))
                        {
                            // If the series already holds this sample set, TryAdd fails and the
                            // method returns without counting it. The lock is released, and the
                            // finally block still ends batch handling.
                            if (!collector.GetData().GetSeries().TryAdd(sampleSet)) return results;
                        }

                        // The timeline is told about the new time only after the sample set has
                        // been stored, and outside the data lock.
                        await collector.GetTimeline().NewSampleSetAsync(sampleSet.GetDateTime());

                        var batch = getBatchForCollector(collector);
                        batch.mostRecentSampleSet = sampleSet;
                        foreach (var pair in sampleSet.GetRoute().GetHops())
                            batch.hostsWithData[pair.Value] = sampleSet.GetDateTime();

                        results++;
                    }
                    else if (msg is CommentMessageData commentMessage)
                    {
                        var comment = new CommentRecord();
                        comment.SetValue(commentMessage.CommentValue);
                        comment.SetDateTime(commentMessage.DateTime.FromUnixTime());
                        comment.SetObjectID(commentMessage.ObjectID);
                        comment.SetCommentID(commentMessage.CommentID);

                        // A deleted comment is removed; any other comment is inserted or updated.
                        await collector.UpdateCommentAsync(comment,
                            commentMessage.Deleted ? CommentAction.Remove : CommentAction.Upsert);
                        results++;
                    }
                    else if (msg is ExceptionBundleMessageData bundleMessage)
                    {
                        // The bundle is counted before parsing, so it still counts if FromJson or
                        // reporting throws.
                        results++;
                        var error = BundledException.FromJson(bundleMessage.ExceptionBundleJson, null);
                        // The bundle's ObjectID is attached to the error data so the reported
                        // error can be linked back to its bundle.
                        error.Data[ScreenResources.ErrorExceptionBundleID] = bundleMessage.ObjectID;
                        collector.ReportError(error);
                    }
                    else if (msg is BatchUpdateMessage batchMessage)
                    {
                        // Parts are applied in this order: hosts, routes, sample sets, comments,
                        // exception bundles. Routes look up hosts by ID, and sample sets look up
                        // routes, so each group depends on the ones before it. Each part catches
                        // its own errors, so one bad part does not stop the rest.
                        if (batchMessage.HostUpdates != null)
                            foreach (var part in batchMessage.HostUpdates)
                                results += await MagnetoMessageDataHandlerAsync(collector, part, false);

                        if (batchMessage.NewRoutes != null)
                            foreach (var part in batchMessage.NewRoutes)
                                results += await MagnetoMessageDataHandlerAsync(collector, part, false);

                        if (batchMessage.NewSampleSets != null)
                            foreach (var part in batchMessage.NewSampleSets)
                                results += await MagnetoMessageDataHandlerAsync(collector, part, false);

                        if (batchMessage.CommentUpdates != null)
                            foreach (var part in batchMessage.CommentUpdates)
                                results += await MagnetoMessageDataHandlerAsync(collector, part, false);

                        if (batchMessage.ExceptionBundles != null)
                            foreach (var part in batchMessage.ExceptionBundles)
                                results += await MagnetoMessageDataHandlerAsync(collector, part, false);
                    }
                    else
                    {
                        // An unknown message type counts nothing. It is reported through the catch
                        // below like any other error.
                        throw new ArgumentException("Unknown NetworkMessage type " + msg.GetType());
                    }
                }
                catch (Exception ex)
                {
                    var data = new Dictionary<string, object>
                    {
                        {"SentinelClientID", collector.GetMachineName()}
                    };
                    // The machine name is added to the exception's Data before
                    // HandleContextException sees it, so the report shows which client sent the
                    // message.
                    foreach (var pair in data) ex.Data[pair.Key] = pair.Value;
                    HandleContextException(ex);
                }
            }
            finally
            {
                try
                {
                    // Ending batch handling runs even after an error. An exception at this step is
                    // only written to the console, so the count is still returned.
                    if (topLevel)
                        await endBatchHandlingAsync(results);
                }
                catch (Exception value)
                {
                    Console.WriteLine(" <<<- iMac Pro 2018 batch handing exception:  " + value.Message);
                }
            }

            return results;
        }

        /// <summary>
        /// Passes the session ID on to messageHandlerAsync. It does nothing when no handler is set.
        /// </summary>
        public async Task SentinelClientStateChangedAsync(string sessionId)
        {
            if (messageHandlerAsync != null)
                await messageHandlerAsync(sessionId);
        }

        /// <summary>
        /// Passes the current _sentinelClient to the connection-established handlers. It does
        /// nothing when none are registered.
        /// </summary>
        public async Task ProtectedSessionStateChangedAsync()
        {
            if (sentinelConnectionEstablishedHandlersAsync != null)
                await sentinelConnectionEstablishedHandlersAsync(_sentinelClient);
        }
    }
}
