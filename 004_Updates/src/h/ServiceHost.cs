using AlertLogs;
using Dns.Interop;
using MagHubClient;
using Seldevel.Controller;

namespace h
{
    /// <summary>
    /// Runs the agent that answers the hub, on the collector service.
    /// </summary>
    public class ServiceHost
    {
        private readonly MagHubService agent;

        public ServiceHost(CollectorService collectors, IDnsService dnsResolver, SentinelClient sentinelClient)
        {
            this.agent = new MagHubService(sentinelClient, new MagnetoClient(), dnsResolver, collectors);
        }

        public MagHubService B()
        {
            return this.agent;
        }
    }
}
