/*
 * Holds one timestamped value; LatencyWindow stores a sample's seconds over threshold here.
 */
using System;

namespace Configuration
{
  public class SampleEntry
  {
    private DateTime timestamp;
    private double sampleValue;

    public DateTime Timestamp
    {
      get => this.timestamp;
      set => this.timestamp = value;
    }

    public double Value
    {
      get => this.sampleValue;
      set => this.sampleValue = value;
    }
  }
}
