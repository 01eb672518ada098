/*
 * A settable diagnostics flag, false by default, which can also be read through IsEnabled.
 */
namespace D
{
    public class DiagnosticsSettings
    {
        public bool Enabled { get; set; }

        public bool IsEnabled()
        {
            return this.Enabled;
        }
    }
}
