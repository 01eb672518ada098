using System.Net;

namespace AlertLogs
{
    /// <summary>
    /// A target as described by the user or the hub: an address, or a host name still to resolve.
    /// </summary>
    public class ResolveOptions
    {
        private ResolveOptions(string host, IPAddress address, bool preferIPv6)
        {
            this.Host = host;
            this.ResolvedIPAddress = address;
            this.PreferIPv6 = preferIPv6;
        }

        public string Host { get; }

        public IPAddress ResolvedIPAddress { get; private set; }

        public bool PreferIPv6 { get; }

        public static ResolveOptions Parse(string description, bool preferIPv6)
        {
            string host = description.Trim();
            IPAddress.TryParse(host, out IPAddress address);
            return new ResolveOptions(host, address, preferIPv6);
        }

        public void SetResolvedIP(IPAddress address)
        {
            this.ResolvedIPAddress = address;
        }
    }
}
