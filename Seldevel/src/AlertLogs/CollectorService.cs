/*
 * Session and collector handling for the remoting service, built on a session store and several
 * keyed collector maps. Lookups read the collectors map, and a per-key semaphore serializes the
 * retry after a miss. Closing tries tracingCollectors, then loadedCollectors. Operations that need
 * persistence check IsPersistenceInitialized first and throw otherwise. Session listings merge
 * persisted snapshots with live collector status, and settings are saved before they are applied.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Seldevel.Controller;
using Seldevel.Persistence;
using Seldevel.Settings;

namespace AlertLogs
{
    public partial class CollectorService : Remoting.RemotableService, Seldevel.Controller.IPingServer, Seldevel.Controller.IPingServerSettings, IDisposable
    {
        public async Task<long> GetFrameCountAsync(string sessionId, CancellationToken ct)
        {
            // The count comes straight from sessionStore using the caller's token, so collectors
            // held in memory play no part in it.
            return await sessionStore.CountFramesAsync(sessionId, ct);
        }
        
        /// <summary>
        /// Returns the collector for the key, or null when the key is missing or its collector is
        /// in Sentinel mode, so callers cannot tell those two cases apart.
        /// </summary>
        private async Task<Collector> FindCollectorAsync(string key)
        {
            Collector collector;
            // This first read takes no lock. Only a miss goes on to the per-key gate and a second
            // read.
            if (!collectors.TryGetValue(key, out collector))
            {
                // GetOrAdd yields one SemaphoreSlim with a count of one per key, so callers that
                // miss on the same key take the gate one at a time.
                System.Threading.SemaphoreSlim gate = gates.GetOrAdd(key, _ => new System.Threading.SemaphoreSlim(1, 1));
                await gate.WaitAsync();
                try
                {
                    collectors.TryGetValue(key, out collector);
                }
                finally
                {
                    // The release sits in finally, so the gate is freed even if the second lookup
                    // throws; otherwise later callers for this key would wait forever.
                    gate.Release();
                }
            }
            if ((collector != null) && (collector.Mode == Seldevel.Controller.CollectorMode.Sentinel))
            {
                return null;
            }
            return collector;
        }
        
        /// <summary>
        /// When neither map holds the key, throwWhenMissing decides between returning quietly (the
        /// default) and throwing.
        /// </summary>
        private async System.Threading.Tasks.Task CloseCollectorAsync(string key, bool throwWhenMissing = false)
        {
            // tracingCollectors is tried first and loadedCollectors only if tracingCollectors has
            // no entry; a key found in both closes only the tracing collector.
            if (tracingCollectors.TryGetValue(key, out Collector collector))
            {
                await collector.CloseAsync(false);
            }
            else
            {
                if (loadedCollectors.TryGetValue(key, out Collector otherCollector))
                {
                    await otherCollector.CloseAsync(false);
                }
                else
                {
                    if (throwWhenMissing)
                    {
                        throw new System.Exception(baa.ErrorMessages.Qh());
                    }
                }
            }
        }
        
        public async System.Threading.Tasks.Task PauseRunningCollectorsAsync()
        {
            // ToList copies the values first, so the loop does not walk the live dictionary across
            // the awaits. Only Running collectors are paused; null entries and collectors with any
            // other status are skipped.
            foreach (Collector collector in System.Linq.Enumerable.ToList(tracingCollectors.Values))
            {
                if (collector != null && collector.Status == Seldevel.Controller.CollectorStatus.Running)
                {
                    await collector.PauseAsync();
                }
            }
        }
        
        /// <summary>
        /// Throws if persistence is not initialized, before any collector is touched.
        /// </summary>
        private async System.Threading.Tasks.Task<string> ResolveSessionKeyAsync(string key)
        {
            if (!IsPersistenceInitialized())
            {
                throw new System.Exception(baa.ErrorMessages.Qi());
            }
            
            Collector collector;
            if (collectors.TryGetValue(key, out collector))
            {
                // A live collector for this key is closed before the store lookup, so the store is
                // queried after that step.
                await CloseCollectorAsync(collector.GetID(), false);
            }
            
            return await sessionStore.LoadAsync(key);
        }
        
        private async System.Threading.Tasks.Task<Seldevel.Persistence.ISessionSnapshot> GetSessionSnapshotAsync(string sessionId)
        {
            return await sessionStore.GetSnapshotAsync(sessionId);
        }
        
        private async System.Threading.Tasks.Task<Seldevel.Persistence.ISessionSnapshot[]> GetAllSessionSnapshotsAsync()
        {
            // Returns exactly what ListSessionsAsync returns, including its persistence check and
            // its state assignment.
            return await ListSessionsAsync();
        }
        
        public async System.Threading.Tasks.Task<Seldevel.Persistence.ISessionSnapshot[]> ListSessionsAsync()
        {
            if (!IsPersistenceInitialized())
            {
                throw new System.Exception(baa.ErrorMessages.QI());
            }
            
            // Null snapshots are dropped here, so the loop below never reads SessionID from a null
            // entry.
            Seldevel.Persistence.ISessionSnapshot[] snapshots = (await sessionStore.GetSnapshotsAsync()).Where(s => s != null).ToArray();
            foreach (Seldevel.Persistence.ISessionSnapshot snapshot in snapshots)
            {
                SessionState state = SessionState.Unknown;
                
                // Check live state if active
                Collector collector;
                // For example, a live Running collector gives Active and a Paused one gives Pause.
                // A live collector with any other status stays Unknown and falls through to the
                // persisted mode.
                if (collectors.TryGetValue(snapshot.SessionID, out collector))
                {
                    if (collector.Status == Seldevel.Controller.CollectorStatus.Running)
                    {
                        state = SessionState.Active;
                    }
                    else if (collector.Status == Seldevel.Controller.CollectorStatus.Paused)
                    {
                        state = SessionState.Pause;
                    }
                }
                
                // Fallback to persisted mode if not in live map
                if (state == SessionState.Unknown)
                {
                    // AdHoc persistence maps to Recording, and every other mode maps to Recorded.
                    state = (snapshot.PersistenceMode == Seldevel.Persistence.SessionPersistenceMode.AdHoc) ? SessionState.Recording : SessionState.Recorded;
                }
                
                // The state is written onto the snapshot objects themselves, so the returned array
                // carries it.
                snapshot.State = state;
            }
            
            return snapshots;
        }
        
        private async System.Threading.Tasks.Task<bool> CheckStoreAsync()
        {
            return await sessionStore.CheckAsync();
        }
        
        private async System.Threading.Tasks.Task RemoveSessionAsync(int sessionId, bool usePersistence)
        {
            if (!IsPersistenceInitialized())
            {
                throw new System.Exception(baa.ErrorMessages.QI());
            }
            
            // When true, the delete is awaited and its exceptions reach the caller. When false, it
            // is started on the thread pool and the method returns without waiting for it.
            if (usePersistence)
            {
                await sessionStore.DeleteAsync(sessionId);
            }
            else
            {
                System.Threading.Tasks.Task.Run(async () => await sessionStore.DeleteAsync(sessionId));
            }
        }
        
        public async System.Threading.Tasks.Task SaveSettingsAsync(MetaUI.MetaSettings settings)
        {
            ServerSettings serverSettings = new ServerSettings();
            // The settings are written into a new ServerSettings object and saved before ApplySettingsAsync() runs.
            settings.Save(serverSettings);
            // The settings are written through the settings store before ApplySettingsAsync runs,
            // so the apply step can read them from there.
            GetSettingsStore().SaveServerSettings(serverSettings);
            await ApplySettingsAsync();
        }
    }
}
