using System;

namespace c
{
    public static class FloatChecks
    {
        public static bool A(float a, float b, float tolerance)
        {
            return Math.Abs(a - b) <= tolerance;
        }
    }
}
