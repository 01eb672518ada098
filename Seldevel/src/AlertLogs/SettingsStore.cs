/*
 * Writes ServerSettings as JSON to one fixed path, replacing the whole file each time. Loading
 * returns a fresh ServerSettings with its defaults when no file exists yet.
 */
using System.IO;
using System.Text.Json;
using Seldevel.Settings;

namespace AlertLogs
{
    /// <summary>
    /// Keeps the server settings in a JSON file.
    /// </summary>
    public class SettingsStore
    {
        private readonly string path;

        internal SettingsStore(string path)
        {
            this.path = path;
        }

        public void SaveServerSettings(ServerSettings settings)
        {
            File.WriteAllText(this.path, JsonSerializer.Serialize(settings));
        }

        internal ServerSettings Load()
        {
            return File.Exists(this.path) ? JsonSerializer.Deserialize<ServerSettings>(File.ReadAllText(this.path)) : new ServerSettings();
        }
    }
}
