using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Seldevel.ExceptionManagement
{
    /// <summary>
    /// A collector's errors. Reading the bundles holds them until ReleaseAsync.
    /// </summary>
    public class ExceptionManager
    {
        private readonly List<ExceptionBundle> bundles = new List<ExceptionBundle>();
        private readonly SemaphoreSlim gate = new SemaphoreSlim(1, 1);

        internal void Add(Exception exception)
        {
            lock (this.bundles) this.bundles.Add(new ExceptionBundle(exception));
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
