namespace Resources
{
    /// <summary>
    /// The app's hidden strings: each getter returns a token naming itself.
    /// </summary>
    public static class StringTable
    {
        public static string FreeLimitReached() { return "StringTable.FreeLimitReached"; }
        public static string SessionCollectorMissing() { return "StringTable.SessionCollectorMissing"; }
        public static string AppCrashedMessage() { return "StringTable.AppCrashedMessage"; }
    }
}
