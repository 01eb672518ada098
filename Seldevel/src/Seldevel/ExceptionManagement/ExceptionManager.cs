using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Seldevel.ExceptionManagement
{
    /// <summary>
    /// A collector's errors. Reading the bundles holds them until ReleaseAsync. A bundle without a
    /// number from the hub gets the next one.
    /// </summary>
    public class ExceptionManager
    {
        private readonly List<ExceptionBundle> bundles = new List<ExceptionBundle>();
        private readonly SemaphoreSlim gate = new SemaphoreSlim(1, 1);

        internal void Add(Exception exception)
        {
            ExceptionBundle bundle = new ExceptionBundle(exception);
            lock (this.bundles)
            {
                if (bundle.CloudID == 0) bundle.CloudID = this.bundles.Select(known => known.CloudID).DefaultIfEmpty(0).Max() + 1;
                this.bundles.Add(bundle);
            }
        }

        public async Task<IEnumerable<ExceptionBundle>> GetExceptionBundlesAsync()
        {
            await this.gate.WaitAsync();
            lock (this.bundles) return this.bundles.ToArray();
        }

        public Task ReleaseAsync()
        {
            this.gate.Release();
            return Task.CompletedTask;
        }
    }
}
