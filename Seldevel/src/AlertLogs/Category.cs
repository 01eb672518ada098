using System.Net;

namespace AlertLogs
{
    /// <summary>
    /// A host on a route: a hop or the target.
    /// </summary>
    public class Category
    {
        private long objectID;
        private long hubHostID;

        public Category(int hostID, string hostName, IPAddress address, string aliasName)
        {
            this.HostID = hostID;
            this.HostName = hostName;
            this.IPAddress = address;
            this.AliasName = aliasName;
        }

        public int HostID { get; set; }

        public IPAddress IPAddress { get; internal set; }

        public string HostName { get; internal set; }

        public string AliasName { get; internal set; }

        /// <summary>
        /// The alias if set, else the host name if known, else the address.
        /// </summary>
        public string FullDisplayName => !string.IsNullOrEmpty(this.AliasName) ? this.AliasName : !string.IsNullOrEmpty(this.HostName) ? this.HostName : this.IPAddress?.ToString();

        public long GetObjectID() { return this.objectID; }

        public long GetHubHostID() { return this.hubHostID; }

        public void SetHubHostID(long value) { this.hubHostID = value; }

        public void SetObjectID(long objectID) { this.objectID = objectID; }

        public bool HasAddress(IPAddress address) { return address.Equals(this.IPAddress); }

        public override string ToString() { return this.FullDisplayName; }
    }
}
