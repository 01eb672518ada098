using System.Diagnostics;

namespace A
{
    internal static class MonotonicClock
    {
        /// <summary>
        /// Monotonic time in ticks of 100 ns.
        /// </summary>
        internal static long Now()
        {
            return Stopwatch.GetElapsedTime(0).Ticks;
        }
    }
}
