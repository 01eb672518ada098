/*
 * Exposes the alert log entries recorded so far, read asynchronously.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Seldevel.Alerts
{
    public interface IAlertSystem
    {
        Task<IEnumerable<AlertLogEntry>> GetAlertLogEntriesAsync();
    }
}
