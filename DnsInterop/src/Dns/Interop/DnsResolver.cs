/*
 * Runs reverse DNS lookups on a pool of background tasks that all read from one shared unbounded
 * channel of requests. ResolveNamesAsync posts an address together with a TaskCompletionSource.
 * Whichever worker reads the request resolves the names through CFHostHandle and completes that
 * source with the names or with the exception. Forward lookups go straight to System.Net.Dns. The
 * first resolver constructed becomes the shared Instance, and Dispose completes the channel,
 * cancels the workers and cancels any requests still queued.
 */
using System.Net;
using System.Net.Sockets;
using System.Threading.Channels;
using System.Threading;
using System.Threading.Tasks;
using System;

namespace Dns.Interop
{
    public class DnsResolver : IDnsService, IDnsHost, IDisposable
    {
        /// <summary>
        /// The first constructor to reach the locked check stores itself here, and later resolvers
        /// never replace it.
        /// </summary>
        private static DnsResolver instance;
        private readonly Channel<ValueTuple<IPAddress, TaskCompletionSource<string[]>>> requests;
        private readonly CancellationTokenSource cancellation;
        private const int WorkerCount = 10;
        private readonly Task[] workers;

        public static DnsResolver Instance
        {
            get
            {
                // When no resolver exists yet, the new one stores itself into instance from its
                // constructor, so later reads return that same object.
                return instance ?? new DnsResolver();
            }
        }

        public DnsResolver()
            : this(true)
        {
        }

        public async Task<string[]> ResolveNamesAsync(IPAddress address, bool throwOnError)
        {
            TaskCompletionSource<string[]> source = new TaskCompletionSource<string[]>();
            // The source travels with the address so that the worker which picks it up can
            // complete this caller's task. This write sits outside the try, so a completed writer
            // or a cancelled token throws here even when throwOnError is false.
            await this.requests.Writer.WriteAsync((address, source), this.cancellation.Token);
            try
            {
                return await source.Task;
            }
            catch when (!throwOnError)
            {
                // With throwOnError false, any failure of the lookup, including cancellation
                // during Dispose, yields an empty array; the exception filter lets failures
                // propagate otherwise.
                return Array.Empty<string>();
            }
        }

        public Task<IPAddress[]> ResolveAddressesAsync(string hostName, AddressFamily family)
        {
            return System.Net.Dns.GetHostAddressesAsync(hostName);
        }

        public DnsResolver(bool multipleWorkers)
        {
            // Several workers read and several callers write at the same time, so both
            // single-reader and single-writer assumptions are turned off.
            this.requests = System.Threading.Channels.Channel.CreateUnbounded<ValueTuple<IPAddress, TaskCompletionSource<string[]>>>(new UnboundedChannelOptions
            {
                SingleReader = false,
                SingleWriter = false
            });
            this.cancellation = new CancellationTokenSource();
            if (multipleWorkers)
            {
                // Ten workers allow up to ten blocking CFHost lookups to run at once.
                this.workers = new Task[WorkerCount];
                for (int i = 0; i < WorkerCount; i++)
                {
                    this.workers[i] = Task.Run(this.StartWorker, this.cancellation.Token);
                }
            }
            else
            {
                this.workers = new Task[]
                {
                    Task.Run(this.StartSingleWorker, this.cancellation.Token)
                };
            }
            // The lock makes the null check and the assignment one step, so of several resolvers
            // built at the same time only one becomes Instance.
            lock (DnsResolver.instanceLock)
            {
                if (DnsResolver.instance == null)
                {
                    DnsResolver.instance = this;
                }
            }
        }

        private async Task ProcessRequests(CancellationToken token)
        {
            try
            {
                while (!token.IsCancellationRequested)
                {
                    // Cancelling the token makes WaitToReadAsync throw OperationCanceledException,
                    // which the outer catch swallows so the worker ends quietly.
                    if (await this.requests.Reader.WaitToReadAsync(token))
                    {
                        ValueTuple<IPAddress, TaskCompletionSource<string[]>> request;
                        // Drains every request already available before waiting again.
                        while (this.requests.Reader.TryRead(out request))
                        {
                            try {
                                using (CFHostHandle host = new CFHostHandle(request.Item1))
                                {
                                    // GetNames is called with throwOnError true so that every
                                    // failure reaches the catch below and is handed to the
                                    // caller's task; the caller's own flag then decides whether it
                                    // surfaces.
                                    request.Item2.SetResult(host.GetNames(true));
                                }
                            }
                            catch (Exception exception)
                            {
                                // TrySetException does not throw inside the worker if the source
                                // has already been completed.
                                request.Item2.TrySetException(exception);
                            }
                        }
                    }
                }
            }
            catch (OperationCanceledException)
            { }
        }

        public void Dispose()
        {
            // Completing the writer first means any further ResolveNamesAsync calls fail instead
            // of queueing work that no worker will handle; requests still queued are cancelled.
            this.requests.Writer.Complete(null);
            this.cancellation.Cancel();
            while (this.requests.Reader.TryRead(out ValueTuple<IPAddress, TaskCompletionSource<string[]>> request))
            {
                // Each drained caller sees a cancelled task, which becomes an empty array when it
                // passed throwOnError false.
                request.Item2.TrySetCanceled();
            }
            this.cancellation.Dispose();
        }

        private static readonly object instanceLock = new object();

        private Task StartWorker()
        {
            return this.ProcessRequests(this.cancellation.Token);
        }

        private Task StartSingleWorker()
        {
            return this.ProcessRequests(this.cancellation.Token);
        }
    }
}
