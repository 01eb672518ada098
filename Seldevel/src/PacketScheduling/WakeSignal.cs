using System;
using System.Threading;
using System.Threading.Tasks;

namespace PacketScheduling
{
    /// <summary>
    /// Async auto-reset signal: a set wakes one wait, or the next one.
    /// </summary>
    public class WakeSignal
    {
        private TaskCompletionSource signal = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);

        public void Set()
        {
            Volatile.Read(ref this.signal).TrySetResult();
        }

        /// <summary>
        /// Wakes the waiter; the reason only labels the call.
        /// </summary>
        public void Set(object reason)
        {
            this.Set();
        }

        public Task WaitAsync(int milliseconds, CancellationToken token)
        {
            return this.WaitAsync(TimeSpan.FromMilliseconds(milliseconds), token);
        }

        /// <summary>
        /// Returns when set, timed out or cancelled.
        /// </summary>
        public async Task WaitAsync(TimeSpan timeout, CancellationToken token)
        {
            TaskCompletionSource current = Volatile.Read(ref this.signal);
            try
            {
                await current.Task.WaitAsync(timeout, token);
            }
            catch (TimeoutException)
            {
            }
            catch (OperationCanceledException)
            {
            }
            if (current.Task.IsCompleted) Interlocked.CompareExchange(ref this.signal, new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously), current);
        }
    }
}
