namespace D
{
    public static class DefaultEndpoints
    {
        /// <summary>
        /// The maker's version-check server, hidden: the remote configuration points a run elsewhere.
        /// </summary>
        public static string VersionCheckServer => "DefaultEndpoints.VersionCheckServer";
    }
}
