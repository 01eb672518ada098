/*
 * Holds a route's hosts both as the given array, kept by reference, and as a sorted map from hop
 * number to host, built once in the constructor. The object ID and the other fields are set
 * afterward through setters.
 */
using System.Collections.Generic;
using AlertLogs;

namespace c
{
    /// <summary>
    /// A route: the hosts in hop order, keyed by hop number (1 for the first hop).
    /// </summary>
    public class RouteRecord
    {
        private readonly Category[] hosts;
        private readonly IDictionary<int, Category> hops = new SortedDictionary<int, Category>();
        private long objectID;
        private long networkSetID;
        private bool isSynced;

        public RouteRecord(Category[] hosts)
        {
            this.hosts = hosts;
            // Hops are numbered from 1, so hosts[0] is stored under key 1 and a three-host route
            // gets keys 1 to 3.
            for (int i = 0; i < hosts.Length; i++) this.hops[i + 1] = hosts[i];
        }

        public void SetObjectID(long objectID) { this.objectID = objectID; }

        public void SetSynced(bool value) { this.isSynced = value; }

        public void SetNetworkSetID(long value) { this.networkSetID = value; }

        public IDictionary<int, Category> GetHops() { return this.hops; }

        public long GetObjectID() { return this.objectID; }

        public Category[] GetHosts() { return this.hosts; }
    }
}
