using Seldevel.Settings;

namespace MetaUI
{
    /// <summary>
    /// Settings as the user edits them; saved into the server's settings.
    /// </summary>
    public class MetaSettings
    {
        public bool MagnetoEnabled { get; set; }

        public string[] HostStatDefs { get; set; } = new string[0];

        public void Save(ServerSettings settings)
        {
            settings.MagnetoEnabled = this.MagnetoEnabled;
            settings.HostStatDefs = this.HostStatDefs;
        }
    }
}
