/*
 * Wraps one theme mode that is fixed at construction.
 */
namespace C
{
    public class ThemeSelector
    {
        public ThemeSelector(ThemeMode mode)
        {
            this.Mode = mode;
        }

        public ThemeMode Mode { get; }
    }
}
