using AppKit;

namespace PingPlotter.Mac
{
    /// <summary>
    /// Where the user types the target to trace.
    /// </summary>
    public class TargetField : NSView
    {
        private string value;

        public void SetValue(string value)
        {
            this.value = value;
        }

        public string GetValue()
        {
            return this.value;
        }
    }
}
