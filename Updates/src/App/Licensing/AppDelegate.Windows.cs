using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using AppKit;
using CoreGraphics;
using Foundation;
using Newtonsoft.Json;
using Seldevel.Controller;
using Seldevel.Licensing;

namespace App.Licensing
{
    /// <summary>
    /// The app's launch, its windows, licence status and settings.
    /// </summary>
    public partial class AppDelegate
    {
        private static readonly List<global::Windows.Modality.WindowHost> windows = new List<global::Windows.Modality.WindowHost>();
        private static PingPlotter.Mac.PlatformSettings settings;
        private static h.ServiceHost serviceHost;

        /// <summary>
        /// No licence key exists, so the status is the licence service's: free mode.
        /// </summary>
        internal static LicenseStatus licenseStatus = new LicenseStatus(new LicenseService().GetCurrent().EffectiveMode);

        public override void DidFinishLaunching(NSNotification notification)
        {
            StartCollectorServiceAsync();
            serviceHost = new h.ServiceHost(AlertLogs.CollectorService.Instance, Dns.Interop.DnsResolver.Instance, new MagHubClient.SentinelClient(Environment.MachineName) { NetworkInterfaceLogic = new global::Updates.MacNetworkInterfaceLogic() });
            _ = ShowFirstTraceWindowAsync();
            _ = global::Updates.UpdateChecker.CheckForUpdatesAsync(Settings, false);
        }

        internal static h.ServiceHost GetServiceHost()
        {
            return serviceHost;
        }

        /// <summary>
        /// An image from the app's resources; missing art is a blank image.
        /// </summary>
        internal static NSImage LoadImage(string name)
        {
            return new NSImage(Dns.Interop.ResourceLookup.Instance.GetBytes(name, false) ?? new byte[0]);
        }

        internal static ILicense GetLicense()
        {
            return new LicenseService().GetCurrent();
        }

        internal static AppDelegate GetApplicationDelegate()
        {
            return (AppDelegate)NSApplication.SharedApplication.Delegate;
        }

        internal static IPingServer GetCollectorService()
        {
            return AlertLogs.CollectorService.Instance;
        }

        internal static LicenseStatus GetLicenseStatus()
        {
            return licenseStatus;
        }

        internal static NLog.Logger GetLogger()
        {
            return LoggerFactory.GetLogFactory().GetLogger(nameof(AppDelegate));
        }

        internal static NSWindow GetMainWindow()
        {
            return NSApplication.SharedApplication.KeyWindow;
        }

        /// <summary>
        /// Every open window, in opening order.
        /// </summary>
        internal static List<global::Windows.Modality.WindowHost> GetWindows()
        {
            return windows;
        }

        internal static List<global::Updates.ITraceWindow> GetTraceWindows()
        {
            return windows.OfType<global::Updates.ITraceWindow>().ToList();
        }

        internal static List<global::Updates.ISummaryWindow> GetSummaryWindows()
        {
            return windows.OfType<global::Updates.ISummaryWindow>().ToList();
        }

        /// <summary>
        /// A trace window that shows no session yet can take the next one.
        /// </summary>
        internal static bool IsReusableTraceWindow(global::Updates.ITraceWindow window)
        {
            return window.ViewModel.GetSessionId() == null;
        }

        /// <summary>
        /// A new window starts with an empty target.
        /// </summary>
        internal static string GetNewWindowTitle()
        {
            return string.Empty;
        }

        /// <summary>
        /// Places each new window a step below and right of the last.
        /// </summary>
        internal static void CascadeWindow(NSWindow window)
        {
            nfloat step = 22 * windows.Count;
            window.SetFrame(new CGRect(step, step, 800, 600), true);
        }

        internal static void OnTraceWindowWillClose()
        {
            SaveSettings();
        }

        internal static void OnWindowClosed(global::Windows.Modality.WindowHost host)
        {
            windows.Remove(host);
        }

        /// <summary>
        /// Opens a summary window for the summary, or for every session when none is given, and
        /// starts loading its sessions.
        /// </summary>
        internal static async Task<global::Updates.ISummaryWindow> OpenSummaryWindowAsync(ISummary summary = null, string layoutName = null)
        {
            if (summary == null)
            {
                AlertLogs.CollectorService service = AlertLogs.CollectorService.Instance;
                summary = service.CreateSummary((await service.ListSessionsAsync()).Select(session => session.SessionID).ToArray());
            }
            global::Updates.ISummaryWindow window = new global::Updates.ISummaryWindow(summary);
            window.SetClosedCallback(OnWindowClosed);
            CascadeWindow(window.Window);
            window.Window.MakeKeyAndOrderFront((NSObject)GetApplicationDelegate());
            windows.Add(window);
            _ = window.ViewModel.LoadAsync(GetCollectorService());
            return window;
        }

        internal static PingPlotter.Mac.PlatformSettings Settings
        {
            get
            {
                string path = DataPath("platform-settings.json");
                return settings ??= File.Exists(path) ? JsonConvert.DeserializeObject<PingPlotter.Mac.PlatformSettings>(File.ReadAllText(path)) : new PingPlotter.Mac.PlatformSettings();
            }
        }

        /// <summary>
        /// A file beside the collector service's data.
        /// </summary>
        internal static string DataPath(string file)
        {
            return Path.Combine(AlertLogs.CollectorService.Instance?.DataDirectory ?? AppContext.BaseDirectory, file);
        }

        internal static void SaveSettings()
        {
            File.WriteAllText(DataPath("platform-settings.json"), JsonConvert.SerializeObject(Settings));
        }
    }
}
