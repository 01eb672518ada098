using System.Threading;

namespace D
{
    internal static class ThreadName
    {
        /// <summary>
        /// Names the current thread.
        /// </summary>
        internal static void Set(string name)
        {
            Thread.CurrentThread.Name = name;
        }
    }
}
