using System.Threading;

namespace D
{
    internal static class P
    {
        /// <summary>
        /// Names the current thread.
        /// </summary>
        internal static void A(string name)
        {
            Thread.CurrentThread.Name = name;
        }
    }
}
