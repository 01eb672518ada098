using System;

namespace c
{
    /// <summary>
    /// Latency values in ms; NoReading marks a hop with no reading and Lost a probe that got no answer.
    /// </summary>
    public static class FloatChecks
    {
        public static float NoReading = -1f;
        internal const float Lost = -2f;

        public static bool AreClose(float a, float b, float tolerance)
        {
            return Math.Abs(a - b) <= tolerance;
        }

        public static bool IsLost(float value)
        {
            return value == Lost;
        }

        public static bool IsNoReading(float value)
        {
            return value < 0f && !IsLost(value);
        }
    }
}
