using System.IO;
using AlertLogs;
using Dns.Interop;
using e;
using MagHubClient;
using Seldevel.Controller;
using Updates;

namespace h
{
    /// <summary>
    /// Runs the agent that answers the hub, on the collector service, and installs the updates the
    /// hub delivers into the collector service's data folder.
    /// </summary>
    public class ServiceHost
    {
        private readonly MagHubService agent;

        public ServiceHost(CollectorService collectors, IDnsService dnsResolver, SentinelClient sentinelClient)
        {
            this.agent = new MagHubService(sentinelClient, new MagnetoClient(), dnsResolver, collectors);
            ServiceInstaller installer = new ServiceInstaller(this, () => Path.Combine(collectors.DataDirectory, "updates"));
            this.agent.UpdateVersionHandler = msg => installer.InstallUpdate(new UpdatePackage(msg.Version, msg.Bundle));
        }

        public MagHubService GetAgent()
        {
            return this.agent;
        }
    }
}
