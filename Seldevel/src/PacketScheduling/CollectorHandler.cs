/*
 * Pairs the two callbacks a collector registers: an async one run for each PacketInformation and
 * one for errors. Both are fixed at construction and returned unchanged by the getters. Null is
 * not rejected, so a getter can return null.
 */
using System;
using System.Threading.Tasks;
using Seldevel.PacketGenerator;

namespace PacketScheduling
{
    /// <summary>
    /// A registered collector's response and error callbacks.
    /// </summary>
    public class CollectorHandler
    {
        private readonly Func<PacketInformation, Task> onResponse;
        private readonly Action<Exception> onError;

        public CollectorHandler(Func<PacketInformation, Task> onResponse, Action<Exception> onError)
        {
            this.onResponse = onResponse;
            this.onError = onError;
        }

        public Func<PacketInformation, Task> GetResponseHandler() { return this.onResponse; }

        public Action<Exception> GetErrorHandler() { return this.onError; }
    }
}
