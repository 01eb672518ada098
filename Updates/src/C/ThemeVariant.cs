/*
 * Theme variants; Auto is the only one and also the default.
 */
namespace C
{
    public enum ThemeVariant
    {
        Auto,
    }
}
