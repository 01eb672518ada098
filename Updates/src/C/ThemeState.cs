/*
 * Immutable holder of a single theme mode.
 */
namespace C
{
    public class ThemeState
    {
        public ThemeState(ThemeMode mode)
        {
            this.Mode = mode;
        }

        public ThemeMode Mode { get; }
    }
}
