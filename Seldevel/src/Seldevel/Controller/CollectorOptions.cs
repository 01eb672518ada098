using System;

namespace Seldevel.Controller
{
    public class CollectorOptions
    {
        /// <summary>
        /// How long a probe waits for its answer.
        /// </summary>
        public TimeSpan Timeout { get; set; } = TimeSpan.FromSeconds(3);
    }
}
