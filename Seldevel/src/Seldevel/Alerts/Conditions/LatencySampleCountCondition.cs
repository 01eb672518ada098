/*
 * Alert condition that looks at the most recent SamplesToExamine readings for Host and engages
 * when at least SamplesOver of them exceed OverMS or were lost. It estimates a time range from the
 * trace interval and clamps that range to the start of the collector's data. It then loads the
 * range and scans the series from newest to oldest under the data lock.
 */
using Seldevel.Common;
using Seldevel.Settings;
using System;
using System.Reflection;
using System.Threading.Tasks;

namespace Seldevel.Alerts.Conditions
{
  [ObfuscationAttribute(ApplyToMembers = true)]
  public class LatencySampleCountCondition : AlertCondition
  {
    private int samplesToExamine;
    private int samplesOver;
    private float overMS;

    public override string TypeID => baa.ErrorMessages.Pm();

    public override string TypeName => baa.ErrorMessages.PN();

    [Setting(10)]
    public int SamplesToExamine
    {
      get => this.samplesToExamine;
      set => this.samplesToExamine = value;
    }

    [Setting(5)]
    public int SamplesOver
    {
      get => this.samplesOver;
      set => this.samplesOver = value;
    }

    [Setting(100.0f)]
    public float OverMS
    {
      get => this.overMS;
      set => this.overMS = value;
    }

    public override async Task NewSampleAsync(float sample, DateTime timeStamp)
    {
      DateTime engageWindow = timeStamp;
      TimeSpan interval = this.Collector.GetTraceInterval();
      // One extra interval is included. With 10 samples at a 5 s interval, loadStart is 55 s
      // before the trigger.
      DateTime loadStart = engageWindow - TimeSpan.FromSeconds((this.SamplesToExamine + 1) * interval.TotalSeconds);
      if (loadStart < (await this.Collector.GetDataTemporalsAsync()).Start)
      {
        loadStart = (await this.Collector.GetDataTemporalsAsync()).Start;
      }
      await this.Collector.EnsureSampleRangeLoadedAsync(loadStart, engageWindow, this.SamplesToExamine, -1);
      using (await this.Collector.GetData().LockAsync(baa.ErrorMessages.qs(), timeStamp))
      {
        int count = 0;
        int overCount = 0;
        c.SampleRecord record = null;
        // Scans the whole series newest first, not bounded by loadStart, and stops as soon as
        // enough readings are counted.
        for (int index = this.Collector.GetData().GetSeries().Count - 1; index >= 0; --index)
        {
          record = this.Collector.GetData().GetSeries().GetValues()[index];
          float latency = record.GetLatency(this.Host);
          // Only readings above FloatChecks.NoReading or lost probes count toward the sample
          // total, so empty readings do not use up the count.
          if (latency > c.FloatChecks.NoReading || c.FloatChecks.IsLost(latency))
            ++count;
          if (latency > this.OverMS || c.FloatChecks.IsLost(latency))
            ++overCount;
          if (count >= this.SamplesToExamine)
            break;
        }
        // If the scan reached records older than the estimated start, the earliest time scanned is
        // reported to the collector.
        if (record != null && record.GetDateTime() < loadStart)
          this.Collector.NoteEarliestScanned(record.GetDateTime());
        // With the defaults, 5 of the last 10 readings over 100 ms engage the condition.
        this.CurrentConditionState = overCount >= this.SamplesOver ? d.ConditionState.Engaged : d.ConditionState.NotEngaged;
      }
    }
  }
}
