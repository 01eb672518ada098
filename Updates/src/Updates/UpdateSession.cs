/*
 * Groups the state of one update run: its window, error bundle, completion source, done flag and
 * optional retry count.
 */
using System.Threading.Tasks;
using AppKit;
using Seldevel.ExceptionManagement;

namespace Updates
{
    public class UpdateSession
    {
        public ExceptionBundle ErrorBundle { get; set; }
        public NSWindow Window { get; set; }
        public TaskCompletionSource<bool> CompletionSource { get; set; }
        public bool IsDone { get; set; }
        public int? RetryCount { get; set; }
    }
}
