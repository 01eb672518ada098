namespace Seldevel.Controller
{
    public interface ICollector
    {
        AlertLogs.Category TargetHost { get; }

        /// <summary>
        /// The time of the first sample set in Unix milliseconds, or -1 before there is one.
        /// </summary>
        long GetStartTime();
    }
}
