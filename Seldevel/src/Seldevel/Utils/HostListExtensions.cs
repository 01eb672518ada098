/*
 * Projects hosts to their IDs in the same order and keeps duplicates; an empty input gives an
 * empty array.
 */
using System.Collections.Generic;
using System.Linq;
using AlertLogs;

namespace Seldevel.Utils
{
    public static class HostListExtensions
    {
        public static int[] GetHostIDs(this IEnumerable<Category> hosts)
        {
            return hosts.Select(host => host.HostID).ToArray();
        }
    }
}
