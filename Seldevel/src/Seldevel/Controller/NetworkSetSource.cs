using System.Threading.Tasks;

namespace Seldevel.Controller
{
    /// <summary>
    /// Where a collector's routes (network sets) come from: they reach it only as route records,
    /// so a route missing from its store cannot be fetched.
    /// </summary>
    public class NetworkSetSource
    {
        private readonly Collector collector;

        internal NetworkSetSource(Collector collector)
        {
            this.collector = collector;
        }

        public Task<c.RouteRecord> FetchRouteAsync(CollectorData data, CollectorHosts hosts, long routeObjectID)
        {
            return Task.FromResult<c.RouteRecord>(null);
        }

        /// <summary>
        /// The latest network set version: the number of routes the collector has.
        /// </summary>
        public long GetLatestVersion()
        {
            return this.collector.GetData().GetRoutes().Count;
        }
    }
}
