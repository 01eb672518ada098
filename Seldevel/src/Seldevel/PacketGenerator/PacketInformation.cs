using System;
using System.Net;

namespace Seldevel.PacketGenerator
{
    /// <summary>
    /// One probe of a trace pass and, once answered, its response.
    /// </summary>
    public class PacketInformation
    {
        public string CollectorID { get; set; }
        public DateTime TraceDateTime { get; set; }
        public bool IsTargetProbe { get; set; }
        public ushort Hop { get; set; }
        public string PacketTypeID { get; set; }
        public object GeneratorSettings { get; set; }
        public TimeSpan TimeToSend { get; set; }
        public IPAddress TargetAddress { get; set; }
        public IPAddress ResponseAddress { get; set; }
        /// <summary>
        /// Round trip in ms, or c.FloatChecks.Lost when no answer came.
        /// </summary>
        public float Latency { get; set; }
    }
}
