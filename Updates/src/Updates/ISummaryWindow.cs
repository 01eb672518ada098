using System.Threading.Tasks;
using AppKit;
using CoreGraphics;
using Seldevel.Controller;
using Seldevel.ViewModel;
using Windows.Modality;

namespace Updates
{
    /// <summary>
    /// A window that shows the sessions of a summary together.
    /// </summary>
    public class ISummaryWindow : WindowHost
    {
        public ISummaryWindow(ISummary summary) : this(new NSWindow(CGRect.Empty, NSWindowStyle.Titled | NSWindowStyle.Closable | NSWindowStyle.Resizable, NSBackingStore.Buffered, false, NSScreen.MainScreen), summary)
        {
        }

        private ISummaryWindow(NSWindow window, ISummary summary) : base(window)
        {
            this.Window = window;
            this.ViewModel = new a.SummaryWindowModel(summary);
        }

        public NSWindow Window { get; }

        public a.SummaryWindowModel ViewModel { get; }

        public ICollector GetCollector()
        {
            return this.ViewModel.GetCollector();
        }

        /// <summary>
        /// Waits, up to the given number of tries, for the summary's sessions to load.
        /// </summary>
        public async Task WaitForLoadAsync(int attempts, int delayMilliseconds)
        {
            for (int attempt = 0; attempt < attempts && !this.ViewModel.IsLoaded; attempt++) await Task.Delay(delayMilliseconds);
        }

        public Task RestoreLayoutAsync(SummaryWindowDetails details)
        {
            this.Window.SetFrame(details.Frame, true);
            return Task.CompletedTask;
        }
    }
}
