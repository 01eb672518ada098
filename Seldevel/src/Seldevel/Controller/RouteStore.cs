/*
 * Keeps route records in insertion order, and both lookups favor the newest, so a later record
 * with a repeated object ID shadows an earlier one.
 */
using System.Collections.Generic;
using System.Linq;

namespace Seldevel.Controller
{
    /// <summary>
    /// The routes a collector's sample sets refer to.
    /// </summary>
    public class RouteStore
    {
        private readonly List<c.RouteRecord> routes = new List<c.RouteRecord>();

        /// <summary>
        /// Null while the store is empty.
        /// </summary>
        internal c.RouteRecord Latest => this.routes.LastOrDefault();

        internal int Count => this.routes.Count;

        public void Add(c.RouteRecord route)
        {
            this.routes.Add(route);
        }

        public c.RouteRecord Find(long routeObjectID)
        {
            return this.routes.LastOrDefault(route => route.GetObjectID() == routeObjectID);
        }
    }
}
