/*
 * The two appearance modes, light and dark.
 */
namespace C
{
    public enum ThemeMode
    {
        Light,
        Dark,
    }
}
