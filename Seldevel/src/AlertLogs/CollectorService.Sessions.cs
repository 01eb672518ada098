using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using PacketScheduling;
using Seldevel.Alerts;
using Seldevel.Controller;
using Seldevel.Model;
using Seldevel.PacketGenerator;
using Seldevel.Persistence;
using Seldevel.Settings;

namespace AlertLogs
{
    /// <summary>
    /// The program's ping server: it makes, loads and keeps the sessions' collectors, persists them
    /// and runs the packet scheduler they trace through. A collector's ID is its session's ID.
    /// </summary>
    public partial class CollectorService
    {
        /// <summary>
        /// Every collector held, the collectors tracing, the collectors loaded from the store, and
        /// one gate per key.
        /// </summary>
        private readonly ConcurrentDictionary<string, Collector> collectors = new ConcurrentDictionary<string, Collector>();
        private readonly ConcurrentDictionary<string, Collector> tracingCollectors = new ConcurrentDictionary<string, Collector>();
        private readonly ConcurrentDictionary<string, Collector> loadedCollectors = new ConcurrentDictionary<string, Collector>();
        private readonly ConcurrentDictionary<string, SemaphoreSlim> gates = new ConcurrentDictionary<string, SemaphoreSlim>();
        private readonly PacketScheduler scheduler;
        private readonly SessionStore sessionStore;
        private readonly SettingsStore settingsStore;
        private ServerSettings settings;

        private readonly ConcurrentDictionary<string, Summary> summaries = new ConcurrentDictionary<string, Summary>();

        /// <summary>
        /// The program's collector service, once InitializeAsync has made it.
        /// </summary>
        public static CollectorService Instance { get; private set; }

        /// <summary>
        /// Makes the program's collector service, keeping its data in the given folder or, without
        /// one, in the user's application data.
        /// </summary>
        public static Task InitializeAsync(string dataDirectory)
        {
            Instance = Instance ?? new CollectorService(dataDirectory ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "Seldevel"));
            Console.WriteLine("Collector service started: " + Instance.dataDirectory);
            return Task.CompletedTask;
        }

        private readonly string dataDirectory;

        public string DataDirectory => this.dataDirectory;

        public CollectorService(string dataDirectory)
        {
            this.dataDirectory = dataDirectory;
            Directory.CreateDirectory(dataDirectory);
            this.scheduler = new PacketScheduler(() => { }, null);
            if (!PacketScheduler.GeneratorInfos.Contains(IcmpPacketGenerator.Info)) PacketScheduler.GeneratorInfos.Add(IcmpPacketGenerator.Info);
            this.sessionStore = new SessionStore(Path.Combine(dataDirectory, "sessions.db"), this);
            this.settingsStore = new SettingsStore(Path.Combine(dataDirectory, "settings.json"));
            this.settings = this.settingsStore.Load();
        }

        public AlertSystem AlertSystem { get; } = new AlertSystem();

        private bool IsPersistenceInitialized()
        {
            return this.sessionStore != null;
        }

        private SettingsStore GetSettingsStore()
        {
            return this.settingsStore;
        }

        /// <summary>
        /// Takes the saved settings into use and tells the column layouts.
        /// </summary>
        private Task ApplySettingsAsync()
        {
            this.settings = this.settingsStore.Load();
            ColumnDefFactory.NotifyChanged();
            return Task.CompletedTask;
        }

        /// <summary>
        /// Stores a new session and starts tracing its target.
        /// </summary>
        public Task<Collector> CreateSessionAsync(string target, IPAddress address, TimeSpan traceInterval, CollectorMode mode = CollectorMode.Local)
        {
            long sessionID = this.sessionStore.Create(target, address, traceInterval, mode == CollectorMode.Sentinel ? SessionPersistenceMode.AdHoc : SessionPersistenceMode.Stored);
            Collector collector = this.Add(sessionID, target, address, traceInterval, mode, false);
            collector.Start();
            return Task.FromResult(collector);
        }

        internal Collector Add(long sessionID, string target, IPAddress address, TimeSpan traceInterval, CollectorMode mode, bool loaded)
        {
            Collector collector = new Collector(sessionID.ToString(), sessionID, address, traceInterval, this.AlertSystem, this.scheduler);
            collector.SetTarget(target);
            collector.Mode = mode;
            collector.Saving = record => this.sessionStore.SaveAsync(sessionID, record);
            (loaded ? this.loadedCollectors : this.tracingCollectors)[collector.GetID()] = collector;
            this.collectors[collector.GetID()] = collector;
            return collector;
        }

        public string[] GetAllHostStatDefs()
        {
            return this.settings.HostStatDefs;
        }

        public Task<bool> IsMagnetoEnabledAsync()
        {
            return Task.FromResult(this.IsMagnetoEnabled());
        }

        public bool IsMagnetoEnabled()
        {
            return this.settings.MagnetoEnabled;
        }

        /// <summary>
        /// The ID of the collector holding the session, or null when none does.
        /// </summary>
        public Task<string> GetCollectorIDBySessionIDAsync(string sessionID)
        {
            return Task.FromResult(this.collectors.ContainsKey(sessionID) ? sessionID : null);
        }

        async Task<ICollector> IPingServer.GetCollectorByIDAsync(string collectorID)
        {
            return collectorID == null ? null : await this.FindCollectorAsync(collectorID);
        }

        public Task<string> LoadSessionAsync(string sessionID)
        {
            return this.ResolveSessionKeyAsync(sessionID);
        }

        /// <summary>
        /// The workspace the app runs, as it saved it; null before it saves one.
        /// </summary>
        public ISquad RunningSquad { get; set; }

        public Task<ISquad> GetRunningSquadAsync()
        {
            return Task.FromResult(this.RunningSquad);
        }

        public Summary CreateSummary(params string[] sessionIDs)
        {
            Summary summary = new Summary(sessionIDs);
            this.summaries[summary.GetUniqueID()] = summary;
            return summary;
        }

        public ISummary FindSummaryByUniqueID(string summaryID)
        {
            return this.summaries.TryGetValue(summaryID, out Summary summary) ? summary : null;
        }

        public void Dispose()
        {
            foreach (Collector collector in this.collectors.Values) collector.CloseAsync(false).Wait();
            this.scheduler.Dispose();
            this.sessionStore.Dispose();
        }
    }
}
