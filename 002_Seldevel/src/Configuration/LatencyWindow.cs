using System;
using System.Collections.Generic;
using AlertLogs;

namespace Configuration
{
    /// <summary>
    /// Keeps a running total of over-limit seconds for a sliding time window, updating it
    /// incrementally between calls instead of rescanning every sample.
    /// </summary>
    internal class LatencyWindow
    {
        private double totalOverSeconds;
        private readonly SampleEntryCollection entries = new SampleEntryCollection();
        private readonly List<SampleEntry> pending = new List<SampleEntry>();
        private DateTime lastSampleTime = DateTime.MinValue;

        public DateTime LastSampleTime => this.lastSampleTime;

        internal double Aggregate(c.SampleSeries series, Category host, DateTime triggerTimeStamp, DateTime engageWindow, DateTime loadStart, float overMS)
        {
            this.lastSampleTime = engageWindow;
            int index1 = this.entries.Count;
            // Entries at or after the trigger time are removed and subtracted from the total, so
            // they are recomputed from the series below.
            while (index1 > 0 && this.entries.GetValues()[index1 - 1].Timestamp >= triggerTimeStamp)
            {
                --index1;
                SampleEntry entry = this.entries.GetValues()[index1];
                this.totalOverSeconds -= entry.Value;
            }
            if (index1 < this.entries.Count)
                this.entries.RemoveRange(index1, this.entries.Count - index1);
            this.pending.Clear();
            int a1 = series.IndexOf(engageWindow);
            // A negative search result is the complement of the insertion point; stepping back one
            // gives the last record at or before engageWindow.
            if (a1 < 0)
                a1 = ~a1 - 1;
            for (int index2 = a1; index2 >= 0; --index2)
            {
                c.SampleRecord record = series.GetValues()[index2];
                // The scan walks backwards and stops at the window start or at the newest entry
                // already counted, so no sample is counted twice.
                if (record.GetDateTime() < loadStart || (this.entries.Count > 0 && this.entries.GetValues()[this.entries.Count - 1].Timestamp >= record.GetDateTime()))
                    break;
                double num3;
                // A sample's duration is the gap to the previous record; the first record, or one
                // flagged so, uses its own stored span.
                if (!record.IsStartTrace() && index2 > 0)
                    num3 = (record.GetDateTime() - series.GetValues()[index2 - 1].GetDateTime()).TotalSeconds;
                else
                    num3 = record.GetTraceInterval().TotalSeconds;
                double totalSeconds = num3;
                float latency = record.GetLatency(host);
                if (c.FloatChecks.IsNoReading(latency))
                {
                    // A sample without a usable reading pushes the window start back by its
                    // duration, so gaps do not shrink the examined time.
                    loadStart = loadStart.AddSeconds(-totalSeconds);
                }
                else
                {
                    double num4 = 0.0;
                    if (latency > overMS || c.FloatChecks.IsLost(latency))
                    {
                        TimeSpan timeSpan = record.GetDateTime() - loadStart;
                        double num5 = timeSpan.TotalSeconds;
                        // Over-limit time is clipped to the part inside the window. A 10 s sample
                        // ending 4 s after loadStart counts 4 s.
                        if (totalSeconds > num5)
                            totalSeconds = num5;
                        if (totalSeconds > 0.0)
                            num4 = totalSeconds;
                    }
                    this.pending.Add(new SampleEntry() {
                        Timestamp = record.GetDateTime(),
                        Value = num4
                    });
                }
            }
            int num6 = -1;
            // Entries older than the (possibly extended) window start leave the front of the
            // window and the total.
            while (num6 + 1 < this.entries.Count && this.entries.GetValues()[num6 + 1].Timestamp < loadStart)
            {
                ++num6;
                SampleEntry entry = this.entries.GetValues()[num6];
                this.totalOverSeconds -= entry.Value;
            }
            if (num6 >= 0)
                this.entries.RemoveRange(0, num6 + 1);
            // Pending entries were gathered newest first, so adding them in reverse inserts them
            // oldest first.
            for (int index = this.pending.Count - 1; index >= 0; --index)
            {
                SampleEntry sampleEntry = this.pending[index];
                this.entries.Add(sampleEntry.Timestamp, sampleEntry);
                this.totalOverSeconds += sampleEntry.Value;
            }
            this.pending.Clear();
            return this.totalOverSeconds;
        }
    }
}
