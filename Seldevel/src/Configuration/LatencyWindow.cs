/*
 * Keeps a sliding time window of per-sample "seconds over threshold" values, with a running total
 * that Aggregate updates incrementally rather than rebuilding. Each call first drops entries at or
 * after the trigger time, so they are recomputed. It then scans the series backward from the
 * engage window, down to the window start or the newest entry it still keeps. Next it expires
 * entries older than the window start and appends the newly scanned ones. totalOverSeconds is kept
 * equal to the sum of the Value of all entries. LastSampleTime holds the last engage window, which
 * callers compare with the next trigger time.
 */
using System;
using System.Collections.Generic;
using AlertLogs;

namespace Configuration
{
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
            int end = this.entries.Count;
            // Removes tail entries at or after the trigger time and subtracts their values, so the
            // total stays consistent before they are rescanned.
            while (end > 0 && this.entries.GetValues()[end - 1].Timestamp >= triggerTimeStamp)
            {
                --end;
                SampleEntry entry = this.entries.GetValues()[end];
                this.totalOverSeconds -= entry.Value;
            }
            if (end < this.entries.Count)
                this.entries.RemoveRange(end, this.entries.Count - end);
            this.pending.Clear();
            int last = series.IndexOf(engageWindow);
            // A negative result is treated as the complement of an insertion point, so ~last - 1
            // is the last record before engageWindow. A value of -1 skips the loop.
            if (last < 0)
                last = ~last - 1;
            for (int index = last; index >= 0; --index)
            {
                c.SampleRecord record = series.GetValues()[index];
                // Stops at records older than the window or already covered by the newest kept
                // entry, so no sample is counted twice.
                if (record.GetDateTime() < loadStart || (this.entries.Count > 0 && this.entries.GetValues()[this.entries.Count - 1].Timestamp >= record.GetDateTime()))
                    break;
                double totalSeconds;
                // A record covers the gap back to the previous record, for example 5 s between
                // 10:00:00 and 10:00:05. Trace starts and the first record use the trace interval
                // instead.
                if (!record.IsStartTrace() && index > 0)
                    totalSeconds = (record.GetDateTime() - series.GetValues()[index - 1].GetDateTime()).TotalSeconds;
                else
                    totalSeconds = record.GetTraceInterval().TotalSeconds;
                float latency = record.GetLatency(host);
                if (c.FloatChecks.IsNoReading(latency))
                {
                    // A missing reading moves the window start earlier by its duration, so gaps do
                    // not shrink the span of real readings. This also lowers the expiry cutoff
                    // below.
                    loadStart = loadStart.AddSeconds(-totalSeconds);
                }
                else
                {
                    double overSeconds = 0.0;
                    if (latency > overMS || c.FloatChecks.IsLost(latency))
                    {
                        // Clips the duration to the window. A record 3 s after loadStart with a 5
                        // s gap counts only 3 s, and one exactly at loadStart counts 0.
                        double secondsInWindow = (record.GetDateTime() - loadStart).TotalSeconds;
                        if (totalSeconds > secondsInWindow)
                            totalSeconds = secondsInWindow;
                        if (totalSeconds > 0.0)
                            overSeconds = totalSeconds;
                    }
                    // Zero-valued entries are still stored, so later calls treat these timestamps
                    // as covered.
                    this.pending.Add(new SampleEntry() {
                        Timestamp = record.GetDateTime(),
                        Value = overSeconds
                    });
                }
            }
            int lastExpired = -1;
            while (lastExpired + 1 < this.entries.Count && this.entries.GetValues()[lastExpired + 1].Timestamp < loadStart)
            {
                ++lastExpired;
                SampleEntry entry = this.entries.GetValues()[lastExpired];
                this.totalOverSeconds -= entry.Value;
            }
            if (lastExpired >= 0)
                this.entries.RemoveRange(0, lastExpired + 1);
            // pending was filled newest first, so walking it in reverse adds entries oldest first.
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
