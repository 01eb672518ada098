/*
 * Hands out hosts by address, creating a new host with the next ID the first time an address is
 * seen, and finds hosts by ID. All list access goes through one lock.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using AlertLogs;

namespace Seldevel.Controller
{
    /// <summary>
    /// The hosts a collector has seen; host ID 1 is the target.
    /// </summary>
    public class CollectorHosts
    {
        private readonly List<Category> hosts = new List<Category>();

        internal Category GetOrAdd(IPAddress address)
        {
            lock (this.hosts)
            {
                Category host = this.hosts.FirstOrDefault(known => known.HasAddress(address));
                if (host == null)
                {
                    // IDs start at 1 and each new ID is one past the highest so far, so with IDs
                    // 1, 2 and 4 the next is 5.
                    host = new Category(this.hosts.Count == 0 ? 1 : this.hosts.Max(known => known.HostID) + 1, null, address, null);
                    this.hosts.Add(host);
                }
                return host;
            }
        }

        public Category GetHostByHostID(int hostID)
        {
            lock (this.hosts) return this.hosts.FirstOrDefault(host => host.HostID == hostID);
        }

        public void AddHostWithKnownID(Category host)
        {
            // The host keeps its own ID, and later IDs from GetOrAdd continue above it because
            // they follow the highest ID.
            lock (this.hosts) this.hosts.Add(host);
        }

        public Task SetAliasNameAsync(Category host, string alias)
        {
            // This changes the host object directly, outside the list's lock, and the returned
            // task is already complete.
            host.AliasName = alias;
            return Task.CompletedTask;
        }

        public Task SetDnsHostNameAsync(Category host, string hostName)
        {
            host.HostName = hostName;
            return Task.CompletedTask;
        }
    }
}
