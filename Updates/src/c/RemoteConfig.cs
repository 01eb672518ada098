using System.IO;
using Newtonsoft.Json.Linq;

namespace c
{
    /// <summary>
    /// The remote configuration, kept in remote-config.json beside the app's data; null without one.
    /// </summary>
    public static class RemoteConfig
    {
        public static JObject GetConfig()
        {
            string path = App.Licensing.AppDelegate.DataPath("remote-config.json");
            return File.Exists(path) ? JObject.Parse(File.ReadAllText(path)) : null;
        }
    }
}
