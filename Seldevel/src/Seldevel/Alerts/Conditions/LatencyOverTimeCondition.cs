/*
 * Alert condition that engages when latency to Host exceeded OverMS, or probes were lost, for at
 * least PercentOver percent of the last SecondsToExamine seconds. NewSampleAsync picks an engage
 * window and makes sure the needed sample range is loaded. Then, under the collector data lock, it
 * lets a LatencyWindow update its running total. The window is reused between calls, but it is
 * rebuilt when a trigger falls more than a full window before the last sample, and periodically.
 */
using Configuration;
using Seldevel.Common;
using Seldevel.Settings;
using System;
using System.Reflection;
using System.Threading.Tasks;

namespace Seldevel.Alerts.Conditions
{
  [ObfuscationAttribute(ApplyToMembers = true)]
  public class LatencyOverTimeCondition : AlertCondition
  {
    private double secondsToExamine;
    private float overMS;
    private float percentOver;
    private LatencyWindow aggregator = new LatencyWindow();
    private int accumulatorAgeInCycles;

    public override string TypeID => baa.ErrorMessages.Pl();

    public override string TypeName => baa.ErrorMessages.PM();

    [Setting(600)]
    public double SecondsToExamine
    {
      get => this.secondsToExamine;
      set => this.secondsToExamine = value;
    }

    [Setting(250)]
    public float OverMS
    {
      get => this.overMS;
      set => this.overMS = value;
    }

    [Setting(5)]
    public float PercentOver
    {
      get => this.percentOver;
      set => this.percentOver = value;
    }

    private async Task ResetAccumulatorAsync()
    {
      // The swap happens under the data lock, so it cannot interleave with an Aggregate call.
      using (await this.Collector.GetData().LockAsync(baa.ErrorMessages.qr(), Array.Empty<object>()))
      {
        this.aggregator = new LatencyWindow();
      }
    }

    public override async Task NewSampleAsync(float sample, DateTime triggerTimeStamp)
    {
      TimeSpan duration = TimeSpan.FromSeconds(this.SecondsToExamine);
      DateTime engageWindow = triggerTimeStamp;
      // Handles a trigger older than the last processed sample. If it is more than one window
      // back, the window restarts; otherwise the previous engage window is kept.
      if (this.aggregator.LastSampleTime > triggerTimeStamp)
      {
        if (triggerTimeStamp < this.aggregator.LastSampleTime - duration)
          await this.ResetAccumulatorAsync();
        else
          engageWindow = this.aggregator.LastSampleTime;
      }
      DateTime loadStart = engageWindow - duration;
      // The timeout is at least 30 s, or the collector's timeout plus 3 s, and that much extra
      // range is loaded before loadStart.
      TimeSpan timeout = TimeSpan.FromSeconds(Math.Max(30.0, this.Collector.GetOptions().Timeout.TotalSeconds + 3.0));
      await this.Collector.EnsureSampleRangeLoadedAsync(loadStart - timeout, engageWindow, 2, -1);
      double secondsOver;
      using (await this.Collector.GetData().LockAsync(baa.ErrorMessages.qS(), triggerTimeStamp))
      {
        // Post-increment compares the old value, so the rebuild runs on the 1001st call after the
        // previous reset and the next Aggregate rescans the whole window.
        if (this.accumulatorAgeInCycles++ >= 1000)
        {
          this.accumulatorAgeInCycles = 0;
          this.aggregator = new LatencyWindow();
        }
        secondsOver = this.aggregator.Aggregate(this.Collector.GetData().GetSeries(), this.Host, triggerTimeStamp, engageWindow, loadStart, this.OverMS);
      }
      // With the defaults of 600 s and 5%, the condition engages once 30 s or more were over the
      // threshold.
      this.CurrentConditionState = secondsOver >= duration.TotalSeconds * (this.PercentOver / 100.0) ? d.ConditionState.Engaged : d.ConditionState.NotEngaged;
    }
  }
}
