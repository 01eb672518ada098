using AppKit;

namespace PingPlotter.Mac
{
    /// <summary>
    /// The content of a trace window: the target field above the trace.
    /// </summary>
    public class BaseTraceWindowContentView : NSView
    {
        private readonly TargetField targetField = new TargetField();

        public TargetField GetTargetField()
        {
            return this.targetField;
        }
    }
}
