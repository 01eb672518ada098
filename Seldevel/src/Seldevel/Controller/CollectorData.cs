using System;
using System.Threading;
using System.Threading.Tasks;

namespace Seldevel.Controller
{
    /// <summary>
    /// A collector's sample sets and routes, guarded by one async lock.
    /// </summary>
    public class CollectorData
    {
        private readonly SemaphoreSlim gate = new SemaphoreSlim(1, 1);
        private readonly c.SampleSeries series = new c.SampleSeries();
        private readonly RouteStore routes = new RouteStore();

        /// <summary>
        /// Takes the lock until the result is disposed; the name and arguments only label the holder.
        /// </summary>
        public async Task<IDisposable> LockAsync(string lockName, params object[] args)
        {
            await this.gate.WaitAsync();
            return new Release(this.gate);
        }

        public c.SampleSeries GetSeries()
        {
            return this.series;
        }

        public RouteStore GetRoutes()
        {
            return this.routes;
        }

        private sealed class Release : IDisposable
        {
            private SemaphoreSlim gate;

            public Release(SemaphoreSlim gate)
            {
                this.gate = gate;
            }

            public void Dispose()
            {
                Interlocked.Exchange(ref this.gate, null)?.Release();
            }
        }
    }
}
