namespace Seldevel.Settings
{
    /// <summary>
    /// The collector service's saved settings.
    /// </summary>
    public class ServerSettings
    {
        public bool MagnetoEnabled { get; set; }

        /// <summary>
        /// The per-host statistics the server's grids show.
        /// </summary>
        public string[] HostStatDefs { get; set; } = new string[0];
    }
}
