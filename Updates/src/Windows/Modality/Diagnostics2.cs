/*
 * Holds one shared instance created at type load. Report writes each exception at error level
 * through a logger named after the class, and also to standard error.
 */
using System;

namespace Windows.Modality
{
    /// <summary>
    /// Reports the app's errors to its log.
    /// </summary>
    public class Diagnostics2
    {
        private static readonly Diagnostics2 instance = new Diagnostics2();

        public static Diagnostics2 GetInstance()
        {
            return instance;
        }

        public void Report(Exception ex)
        {
            App.Licensing.LoggerFactory.GetLogFactory().GetLogger(nameof(Diagnostics2)).Error(ex);
            Console.Error.WriteLine(ex);
        }
    }
}
