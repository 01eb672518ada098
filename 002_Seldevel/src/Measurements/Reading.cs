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

        public void SetCount(int f)
        {
            count = f;
        }

        public float GetScale()
        {
            return scale;
        }

        public void SetScale(float f)
        {
            scale = f;
        }
        public Reading(int f, float g)
        {
            this.SetCount(f);
            this.SetScale(g);
        }

        /// <summary>
        /// Two null readings count as equal and one null never matches. Counts must match exactly;
        /// only scales are compared through FloatChecks.AreClose with tolerance h.
        /// </summary>
        public static bool NearlyEqual(Reading f, Reading g, float h)
        {
            if (f == null && g == null)
            {
                return true;
            }

            if (f == null || g == null)
            {
                return false;
            }

            // Count is compared first, so FloatChecks.AreClose runs only when the counts agree.
            return f.GetCount() == g.GetCount() && FloatChecks.AreClose(f.GetScale(), g.GetScale(), h);
        }



    }
}
