using System;

namespace c
{
    /// <summary>
    /// Latency values in ms; Lr marks a hop with no reading and Lost a probe that got no answer.
    /// </summary>
    public static class FloatChecks
    {
        public static float Lr = -1f;
        internal const float Lost = -2f;

        public static bool A(float a, float b, float tolerance)
        {
            return Math.Abs(a - b) <= tolerance;
        }

        public static bool A(float value)
        {
            return value == Lost;
        }

        public static bool c(float value)
        {
            return value < 0f && !A(value);
        }
    }
}
