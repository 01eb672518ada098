/*
 * Builds a TraceWindow, gives it a new TraceWindowDelegate and a TraceViewController whose view is
 * the host's content view, and holds a model object. AttachCollectorAsync passes the collector to
 * the model, sets the window title to the target host's display name, and copies that title into
 * the content's target field. RestoreLayoutAsync applies a saved frame. Both run synchronously and
 * return a completed task.
 */
using System.Threading.Tasks;
using Seldevel.Controller;
using Seldevel.ViewModel;
using Windows.Modality;

namespace Updates
{
    /// <summary>
    /// A window that traces one session.
    /// </summary>
    public class ITraceWindow : WindowHost
    {
        public ITraceWindow() : this(new TraceWindow())
        {
        }

        private ITraceWindow(TraceWindow window) : base(window)
        {
            this.Window = window;
            window.Delegate = new TraceWindowDelegate();
            window.ContentViewController = new TraceViewController { View = this.GetContent() };
        }

        public TraceWindow Window { get; }

        public a.TraceWindowModel ViewModel { get; } = new a.TraceWindowModel();

        /// <summary>
        /// Shows the collector's session: its target in the field and the title.
        /// </summary>
        public Task AttachCollectorAsync(ICollector collector)
        {
            this.ViewModel.Attach(collector);
            this.Window.Title = collector.TargetHost.FullDisplayName;
            this.GetContent().GetTargetField().SetValue(this.Window.Title);
            return Task.CompletedTask;
        }

        public Task RestoreLayoutAsync(TraceWindowDetails details)
        {
            this.Window.SetFrame(details.Frame, true);
            return Task.CompletedTask;
        }
    }
}
