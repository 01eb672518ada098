using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;

namespace Packaging
{
    /// <summary>
    /// Adds up time spent under named focus keys. Keys are kept in the order they were first seen.
    /// The value from ErrorMessages.F() means no focus.
    /// </summary>
    public class FocusTimer
    {
        protected readonly Dictionary<string, double> durations = new Dictionary<string, double>();
        private string currentKey = ErrorMessages.F();
        protected readonly List<string> orderedKeys = new List<string>();
        private double switchTime;

        public static FocusTimer Create(string key)
        {
            FocusTimer timer = new FocusTimer();
            timer.SwitchTo(key);
            return timer;
        }

        /// <summary>
        /// This does not change currentKey or switchTime.
        /// </summary>
        public void ClearAll()
        {
            lock (this)
            {
                durations.Clear();
                orderedKeys.Clear();
            }
        }

        public bool IsFocusElsewhere()
        {
            return currentKey != ErrorMessages.F();
        }

        public void SwitchTo(string key)
        {
            lock (this)
            {
                // Switching to the key that is already current does nothing, so its running
                // interval keeps its original start time.
                if (key == currentKey) return;
                // This turns the tick count into seconds. For example, 3,000,000 ticks at a
                // frequency of 10,000,000 gives 0.3 seconds.
                double now = (double)Stopwatch.GetTimestamp() / Stopwatch.Frequency;
                double elapsed;
                // The closed interval is added only for a real key that is still in the
                // dictionary. After ClearAll, the interval of the current key is dropped.
                if (currentKey != ErrorMessages.F() && durations.TryGetValue(currentKey, out elapsed)) durations[currentKey] = elapsed + (now - switchTime);
                double existing;
                // Null or empty keys are never recorded, so time spent under them is lost at the
                // next switch.
                if (!string.IsNullOrEmpty(key) && durations.TryGetValue(key, out existing) == false)
                {
                    durations.Add(key, 0);
                    orderedKeys.Add(key);
                }
                currentKey = key;
                switchTime = now;
            }
        }

        public void ResetFocus()
        {
            SwitchTo(ErrorMessages.F());
        }

        public string BuildReport(string message, params object[] messageParameters)
        {
            lock (this)
            {
                StringBuilder report = new StringBuilder();
                report.AppendFormat(message, messageParameters);
                // Only intervals already closed by a switch are counted. The time of the current
                // key is not counted until focus moves away from it.
                foreach (string key in orderedKeys)
                {
                    double duration;
                    if (durations.TryGetValue(key, out duration) && duration > 0)
                    {
                        string label = Regex.Replace(key, ErrorMessages.Bx(), ErrorMessages.F());
                        report.Append(key + ErrorMessages.BY() + label + ErrorMessages.By() + duration);
                    }
                }
                return report.ToString();
            }
        }

        public List<(string, double)> GetDurations()
        {
            List<(string, double)> result = new List<(string, double)>();
            lock (this)
            {
                foreach (string key in orderedKeys)
                {
                    double duration;
                    if (durations.TryGetValue(key, out duration) && duration > 0) result.Add((key, duration));
                }
            }
            return result;
        }

        /// <summary>
        /// This is the sum of the closed positive durations, in seconds.
        /// </summary>
        public double GetTotalDuration()
        {
            return GetDurations().Sum(t => t.Item2);
        }
    }
}
