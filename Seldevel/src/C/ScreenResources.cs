namespace C
{
    /// <summary>
    /// Hidden resource keys: each returns a token naming itself.
    /// </summary>
    internal static class ScreenResources
    {
        internal static string ErrorExceptionBundleID => "ScreenResources.ErrorExceptionBundleID";
    }
}
