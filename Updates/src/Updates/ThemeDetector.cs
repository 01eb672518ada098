/*
 * Reports whether a user-defaults style string marks the appearance as dark, and maps that answer
 * to shared light or dark theme objects. The answer is cached in a static field, seeded on first
 * use and refreshed by a distributed-notification observer registered at the same time; every
 * resolver goes through IsDarkMode.
 */
using C;
using D;
using Foundation;
using Resources;

namespace Updates
{
    public static class ThemeDetector
    {
        private static bool? isDarkMode;

        private static bool ReadDarkModePreference()
        {
            var interfaceStyle = NSUserDefaults.StandardUserDefaults.StringForKey(StringTable.eP());
            // Dark only on an exact string match; a missing key yields null and so counts as
            // light.
            return interfaceStyle == StringTable.BD();
        }

        public static bool IsDarkMode()
        {
            // Only the first call registers the observer; later calls read the cache, which the
            // observer overwrites whenever the notification fires.
            if (!isDarkMode.HasValue)
            {
                NSDistributedNotificationCenter.GetDefaultCenter()
                    .AddObserver((NSString)StringTable.ep(), note => isDarkMode = ReadDarkModePreference());
                // Seeding right after registering guarantees a value before any notification
                // arrives, so Value below never throws.
                isDarkMode = ReadDarkModePreference();
            }
            
            return isDarkMode.Value;
        }

        public static ThemeMode CurrentThemeMode()
        {
            if (!IsDarkMode())
            {
                return ThemeMode.Light;
            }
            return ThemeMode.Dark;
        }

        public static ThemeSetting ResolveFallbackTheme()
        {
            if (CurrentThemeMode() != ThemeMode.Dark)
            {
                return lightSetting;
            }
            return darkSetting;
        }

        public static ThemeSelector ResolveSelector()
        {
            if (CurrentThemeMode() != ThemeMode.Dark)
            {
                return lightSelector;
            }
            return darkSelector;
        }

        public static ThemeState ResolveState()
        {
            if (CurrentThemeMode() != ThemeMode.Dark)
            {
                return lightState;
            }
            return darkState;
        }

        /// <summary>
        /// The resolvers return these shared instances rather than building new ones per call.
        /// </summary>
        private static ThemeSetting lightSetting = new ThemeSetting(
            ThemeMode.Light, 
            ThemeVariant.Auto);

        private static ThemeSetting darkSetting = new ThemeSetting(
            ThemeMode.Dark, 
            ThemeVariant.Auto);

        private static ThemeSelector lightSelector = new ThemeSelector(
            ThemeMode.Light);

        private static ThemeSelector darkSelector = new ThemeSelector(
            ThemeMode.Dark);

        private static ThemeState lightState = new ThemeState(
            ThemeMode.Light);

        private static ThemeState darkState = new ThemeState(
            ThemeMode.Dark);
    }
}
