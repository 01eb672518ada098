/*
 * The server's queries: host stat definitions, whether Magneto is enabled, session-to-collector
 * lookups, the running squad, summaries, and loading a stored session.
 */
using System.Threading.Tasks;

namespace Seldevel.Controller
{
    public interface IPingServer
    {
        string[] GetAllHostStatDefs();
        Task<bool> IsMagnetoEnabledAsync();
        bool IsMagnetoEnabled();
        Task<string> GetCollectorIDBySessionIDAsync(string sessionID);
        Task<ICollector> GetCollectorByIDAsync(string collectorID);
        Task<string> LoadSessionAsync(string sessionID);
        Task<ISquad> GetRunningSquadAsync();
        ISummary FindSummaryByUniqueID(string summaryID);
    }
}
