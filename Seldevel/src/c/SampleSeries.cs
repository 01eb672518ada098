using System;

namespace c
{
    /// <summary>
    /// A collector's sample sets in time order.
    /// </summary>
    public class SampleSeries : SortedCollectionBase<DateTime, SampleRecord>
    {
        /// <summary>
        /// Refuses a sample set whose time is already in the series.
        /// </summary>
        public bool TryAdd(SampleRecord record)
        {
            if (this.IndexOf(record.GetDateTime()) >= 0) return false;
            this.Add(record.GetDateTime(), record);
            return true;
        }
    }
}
