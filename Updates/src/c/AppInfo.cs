using System.Reflection;

namespace c
{
    /// <summary>
    /// The app's product ID and version, from its assembly.
    /// </summary>
    public class AppInfo
    {
        private readonly AssemblyName name = typeof(AppInfo).Assembly.GetName();

        public string GetProductId()
        {
            return this.name.Name;
        }

        public string GetVersion()
        {
            return this.name.Version.ToString(3);
        }
    }
}
