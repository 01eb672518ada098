/*
 * Holds one connection's services (ping server, license service, alert system, transport, screen
 * service) together with the grid column definitions derived from them. Instances come only from
 * the async Create factory, because building the column definitions needs an awaited call to the
 * ping server. Create sets the license service before the ping server, since the column
 * definitions read the current license mode. Once set up, the column factory can call
 * ResetColumnDefs to rebuild both column sets. The transport's ForceDisconnected state is passed
 * on to subscribers through the ForcefullyDisconnected event.
 */
using System;
using System.Collections.Generic;
using Seldevel.Licensing;
using Seldevel.Model;
using System.ComponentModel;
using System.Reflection;
using Remoting;
using ScreenService;
using c;
namespace Seldevel.Controller
{
    /// <summary>
    /// A list of connections with no members of its own.
    /// </summary>
    [Obfuscation(ApplyToMembers = true)]
    public class ServerConnections : List<ServerConnection>
    {

    }
    [Obfuscation(ApplyToMembers = true)]
    public class ServerConnection
    {
        /// <summary>
        /// The backing fields are written only through the private setters, which Create calls
        /// once.
        /// </summary>
        private IPingServer pingServer_;
        private ILicenseService licenseService_;
        private Seldevel.Alerts.IAlertSystem alertSystem_;
        private Remoting.IClientTransport transport_;
        private IScreenService screenService_;
        private Action forcefullyDisconnected_;
        private StatDefinitionSet allStatDefs_;

        /// <summary>
        /// Public fields that are replaced with new objects whenever the definitions are rebuilt,
        /// so a saved reference can go stale.
        /// </summary>
        public ColumnDefs TargetColumnDefs;
        public ColumnDefs SummaryColumnDefs;
        public IPingServer PingServer
        {
            get { return pingServer_; }
            private set { pingServer_ = value; }
        }
        public ILicenseService LicenseService
        {
            get { return licenseService_; }
            private set { licenseService_ = value; }
        }

        public Seldevel.Alerts.IAlertSystem AlertSystem
        {
            get { return alertSystem_; }
            private set { alertSystem_ = value; }
        }
        public IClientTransport Transport
        {
            get { return transport_; }
            private set { transport_ = value; }
        }
        public IScreenService ScreenService
        {
            get { return screenService_; }
            private set { screenService_ = value; }
        }

        public event Action ForcefullyDisconnected
        {
            add { forcefullyDisconnected_ += value; }
            remove { forcefullyDisconnected_ -= value; }
        }
        /// <summary>
        /// Stores the ping server, then builds the shared stat definitions and both column sets
        /// from what the server reports.
        /// </summary>
        private async System.Threading.Tasks.Task SetPingServer(IPingServer pingServer)
        {

            PingServer = pingServer;
            // Cleared first, so passing a null server leaves no stat definitions from an earlier
            // server.
            AllStatDefs = null;



            // When the server is null, the column definitions are not built and keep their
            // previous values, which are null on a new connection.
            if (PingServer != null)
            {
                var allHostStatDefs = PingServer.GetAllHostStatDefs();
                var magnetoEnabled = await PingServer.IsMagnetoEnabledAsync();


                AllStatDefs = new StatDefinitionSet(allHostStatDefs);
                // The single-target grid is built with the Magneto flag false here even when it is
                // enabled; only the summary grid gets the real flag until a reset runs.
                TargetColumnDefs = ColumnDefFactory.Create(GridType.SingleTarget, License.EffectiveMode, false, null);
                TargetColumnDefs.StatDefs = AllStatDefs;
                SummaryColumnDefs = ColumnDefFactory.Create(GridType.Summary, License.EffectiveMode, magnetoEnabled, null);
                SummaryColumnDefs.StatDefs = AllStatDefs;


                // Each call adds another handler to the factory; Create calls this once per
                // connection.
                ColumnDefFactory.AddChangeHandler(new Action(ResetColumnDefs));


            }



        }




        /// <summary>
        /// Rebuilds both column sets with the current Magneto flag, read synchronously, and reuses
        /// the existing stat definitions rather than fetching them again. It is registered only
        /// after a non-null ping server is set.
        /// </summary>
        private void ResetColumnDefs()
        {

            var magEnabled = PingServer.IsMagnetoEnabled();
            TargetColumnDefs = ColumnDefFactory.Create(GridType.SingleTarget, License.EffectiveMode, magEnabled, null);
            TargetColumnDefs.StatDefs = AllStatDefs;
            SummaryColumnDefs = ColumnDefFactory.Create(GridType.Summary, License.EffectiveMode, magEnabled, null);
            SummaryColumnDefs.StatDefs = AllStatDefs;
        }
        public StatDefinitionSet AllStatDefs
        {
            get { return allStatDefs_; }
            private set { allStatDefs_ = value; }
        }

        /// <summary>
        /// Asks the license service on every access instead of caching, so license changes are seen
        /// at once.
        /// </summary>
        public ILicense License
        {
            get
            {

                return LicenseService.GetCurrent();

            }
        }

        /// <summary>
        /// True exactly when a transport was passed to Create.
        /// </summary>
        public bool IsRemoting
        {
            get
            {
                return Transport != null;
            }
        }
        /// <summary>
        /// Subscribes to the transport's connection changes before the Transport property is
        /// assigned in Create.
        /// </summary>
        private ServerConnection(IClientTransport transport)
        {
            if (transport != null)
                transport.ConnectionChangedEvent += new ConnectionChangedHandler(Transport_ConnectionChangedEvent);
        }

        /// <summary>
        /// The license service must be set before SetPingServer runs, because building the column
        /// definitions reads License.EffectiveMode through it.
        /// </summary>
        public static async System.Threading.Tasks.Task<ServerConnection> Create(IClientTransport transport, IPingServer pingServer, ILicenseService licenseService, Seldevel.Alerts.IAlertSystem alertSystem, IScreenService screenService)
        {
            var serverConnection = new ServerConnection(transport);
            serverConnection.LicenseService = licenseService;
            await serverConnection.SetPingServer(pingServer);
            serverConnection.AlertSystem = alertSystem;
            serverConnection.Transport = transport;
            serverConnection.ScreenService = screenService;
            return serverConnection;

        }

        private void Transport_ConnectionChangedEvent(IClientTransport transport, ConnectionState state)
        {
            // Other connection states are ignored here.
            if (state == ConnectionState.ForceDisconnected)
            {
                // With no subscribers the forced disconnect is simply dropped.
                if (forcefullyDisconnected_ != null)
                    forcefullyDisconnected_();
            }
        }


    }
}
