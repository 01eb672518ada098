/*
 * Pairs a theme mode with a variant; neither can change once the object is constructed.
 */
namespace C
{
    public class ThemeSetting
    {
        public ThemeSetting(ThemeMode mode, ThemeVariant variant)
        {
            this.Mode = mode;
            this.Variant = variant;
        }

        public ThemeMode Mode { get; }

        public ThemeVariant Variant { get; }
    }
}
