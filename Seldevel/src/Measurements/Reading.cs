using Measurements;
using c;

namespace Measurements
{
    public class Reading
    {
        private int count;
        private float scale;

        public int GetCount()
        {
            return count;
        }

        public void SetCount(int count)
        {
            this.count = count;
        }

        public float GetScale()
        {
            return scale;
        }

        public void SetScale(float scale)
        {
            this.scale = scale;
        }
        public Reading(int count, float scale)
        {
            this.SetCount(count);
            this.SetScale(scale);
        }

        /// <summary>
        /// Two null readings count as equal and one null never matches. Counts must match exactly;
        /// only scales are compared through FloatChecks.AreClose with the tolerance.
        /// </summary>
        public static bool NearlyEqual(Reading left, Reading right, float tolerance)
        {
            if (left == null && right == null)
            {
                return true;
            }

            if (left == null || right == null)
            {
                return false;
            }

            // Count is compared first, so FloatChecks.AreClose runs only when the counts agree.
            return left.GetCount() == right.GetCount() && FloatChecks.AreClose(left.GetScale(), right.GetScale(), tolerance);
        }



    }
}
