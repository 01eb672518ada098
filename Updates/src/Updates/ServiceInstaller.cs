/*
 * Installs an update package delivered as bytes. It writes the zip into a new folder under the
 * update folder, unpacks it with an external tool, and then takes one of two paths. If
 * CanRestartServiceForUpdate accepts the version and the file named by StringTable.Dz() exists, it
 * launches the new bundle's service executable and watches it; otherwise it swaps the running app
 * bundle for the new one and relaunches. Each step is reported through SendVerboseLogMessage.
 * Spawning calls libc posix_spawn directly so that the child starts in a new session.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using App.Licensing;
using D;
using e;
using Foundation;
using h;
using NLog;
using Resources;

namespace Updates
{
    public class ServiceInstaller
    {
        /// <summary>
        /// Upper bound, in seconds, on how long RestartServiceAfterUpdate polls the spawned process
        /// before killing it.
        /// </summary>
        private const int RestartTimeoutSeconds = 300;
        /// <summary>
        /// Flag passed to posix_spawnattr_setflags so the child runs in a new session; 0x400 is the
        /// macOS value.
        /// </summary>
        private const short POSIX_SPAWN_SETSID = 1024;
        /// <summary>
        /// waitpid option that makes it return 0 at once while the child is still running.
        /// </summary>
        private const int WNOHANG = 1;

        private readonly ServiceHost serviceHost;
        private readonly Func<string> updateFolder;
        private readonly Logger logger;

        [DllImport("/usr/lib/libc.dylib", EntryPoint = "kill")]
        private static extern int kill(int pid, int signal);

        [DllImport("/usr/lib/libc.dylib", EntryPoint = "waitpid")]
        private static extern int waitpid(int pid, out int status, int options);

        [DllImport("/usr/lib/libc.dylib", EntryPoint = "posix_spawnattr_init")]
        private static extern int posix_spawnattr_init(out IntPtr attr);

        [DllImport("/usr/lib/libc.dylib", EntryPoint = "posix_spawnattr_destroy")]
        private static extern int posix_spawnattr_destroy(ref IntPtr attr);

        [DllImport("/usr/lib/libc.dylib", EntryPoint = "posix_spawnattr_setflags")]
        private static extern int posix_spawnattr_setflags(ref IntPtr attr, short flags);

        [DllImport("/usr/lib/libc.dylib", EntryPoint = "posix_spawn")]
        private static extern int posix_spawn(out int pid, string path, IntPtr fileActions, ref IntPtr attr, string[] argv, string[] envp);

        public ServiceInstaller(ServiceHost host, Func<string> updateFolderProvider)
        {
            serviceHost = host;
            updateFolder = updateFolderProvider;
            logger = LoggerFactory.GetLogFactory().GetLogger(StringTable.eN());
        }

        private void SendVerboseLogMessage(string message)
        {
            logger.Info(StringTable.en() + message);
            // With no agent, or an agent without a client, only the log line is written.
            serviceHost.GetAgent()?.SentinelClient?.SendAutoUpdateProgress(message);
        }

        public void InstallUpdate(UpdatePackage update)
        {

            try
            {
                // A new GUID in the folder name keeps repeated installs of the same version from
                // sharing a folder.
                var updateGuid = Guid.NewGuid();

                var updateFullPath = Path.Combine(updateFolder(),
                    string.Format(StringTable.eQ(), update.GetVersion(), updateGuid));
                var updateBundlePath = Path.Combine(updateFullPath,
                    StringTable.eq() + (update.GetVersion() ?? StringTable.eR()) + StringTable.er());
                Directory.CreateDirectory(updateFullPath);

                File.WriteAllBytes(updateBundlePath, update.GetBundle());
                SendVerboseLogMessage(StringTable.eS() + update.GetVersion() + StringTable.es() + updateBundlePath + StringTable.eT());  
                var appBundle = UnzipUpdateBundle(updateBundlePath, updateFullPath);

                // Null means the unpack tool exited with a non-zero status; the install then stops
                // with a log line and no exception.
                if (appBundle == null)
                {
                    SendVerboseLogMessage(StringTable.et());
                    return;
                }

                SendVerboseLogMessage(StringTable.eU() + update.GetVersion() + StringTable.eu() + updateFullPath + StringTable.eT());

                if (CanRestartServiceForUpdate(update.GetVersion()) && 
                    File.Exists(StringTable.Dz()))
                {
                    RestartServiceAfterUpdate(appBundle.FullName);
                    return;
                }

                var currentBundle = NSUrl.CreateFileUrl(NSBundle.MainBundle.BundlePath, true, null);
                var replacementBundle = NSUrl.CreateFileUrl(appBundle.FullName, true, null);
                var defaultFileManager = NSFileManager.DefaultManager;

                SendVerboseLogMessage(StringTable.eV());
                // Replaces the running app's bundle with the unpacked one. Failure is detected
                // from the error's description rather than from the return value.
                defaultFileManager.Replace(
                    currentBundle,
                    replacementBundle,
                    StringTable.ev(),
                    NSFileManagerItemReplacementOptions.None, 
                    out _,
                    out var nsError);

                if (!string.IsNullOrEmpty(nsError?.Description))
                {
                    SendVerboseLogMessage(StringTable.eW() + nsError.Description);
                    SendVerboseLogMessage(StringTable.ew());
                    return;
                }

                SendVerboseLogMessage(StringTable.eX());
                SendVerboseLogMessage(StringTable.ex());

                PostUpdateAction.Relaunch();
            }
            catch (Exception ex) 
            {
                // Any exception is reported as progress and then rethrown unchanged to the caller.
                SendVerboseLogMessage(StringTable.eY() + ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Launches the service executable at a fixed path inside the new bundle, passing the
        /// current bundle path in its single argument, then polls every 500 ms for up to 300 s. A
        /// child that exits in time is reported with its exit code or signal; one still running at
        /// the deadline gets signal 9.
        /// </summary>
        private void RestartServiceAfterUpdate(string bundleLocation)
        {
            var servicePath = Path.Combine(bundleLocation, StringTable.CC(),
                StringTable.ey(), StringTable.I());
            if (!File.Exists(servicePath))
            {
                SendVerboseLogMessage(StringTable.eZ());
                return;
            }

            var currentBundleLocation = NSBundle.MainBundle.BundlePath;

            SendVerboseLogMessage(StringTable.ez() + currentBundleLocation);

            var pid = spawn(servicePath, StringTable.FA() + currentBundleLocation);

            // spawn returns a negated error number on failure, so -pid recovers it; for example, a
            // result of -2 is logged as 2.
            if (pid <= 0)
            {
                SendVerboseLogMessage(StringTable.Fa() + (-pid) + StringTable.h());
                return;
            }

            var timeout = DateTime.UtcNow.AddSeconds(RestartTimeoutSeconds);            
            while (DateTime.UtcNow < timeout)
            {
                // With WNOHANG, waitpid returns 0 while the child runs, the pid once it has
                // exited, and a negative value on error.
                var waited = waitpid(pid, out var status, WNOHANG);
                if (waited == pid)
                {
                    SendVerboseLogMessage(StringTable.FB() + GetPosixSpawnFailureReason(status) + StringTable.Fb());
                    return;
                }

                if (waited < 0)
                {
                    SendVerboseLogMessage(StringTable.FC());
                    return;
                }

                Thread.Sleep(500);
            }

            kill(pid, 9);
            SendVerboseLogMessage(StringTable.Fc() + RestartTimeoutSeconds + StringTable.FD());
        }

        /// <summary>
        /// Strips any '+' suffix, then requires a parseable version of 5.27 or later. For example,
        /// "5.27.1+abc" becomes 5.27.1 and gives true, and "5.26" gives false. "5" also gives
        /// false, because Version.TryParse needs at least two parts.
        /// </summary>
        private static bool CanRestartServiceForUpdate(string version)
        {
            if (string.IsNullOrEmpty(version))
            {
                return false;
            }

            var plusChar = version.IndexOf('+');
            if (  plusChar > 0 )
            {
                version = version.Substring(0, plusChar);
            }

            if (!Version.TryParse(version, out var parsedVersion))
            {
                return false;
            }
            return parsedVersion.Major > 5 || parsedVersion.Major == 5 && parsedVersion.Minor >= 27;
        }

        /// <summary>
        /// Decodes a wait status: non-zero low 7 bits mean the child was killed by that signal;
        /// otherwise bits 8 to 15 hold the exit code. For example, status 256 gives exit code 1 and
        /// status 9 gives signal 9.
        /// </summary>
        private static string GetPosixSpawnFailureReason(int status) {
            var lowByte = status & 127;
            if (lowByte != 0) {
                return StringTable.Fd() + lowByte.ToString();
            }
            return StringTable.FE() + ((status >> 8) & 255).ToString();
        }

        private static int spawn(string launchPath, string argument)
        {
            var result = posix_spawnattr_init(out var attr);
            if (result != 0) {
                return -result;
            }
            try
            {
                result = posix_spawnattr_setflags(ref attr, POSIX_SPAWN_SETSID);
                if (result != 0) {
                    return -result;
                }

                // posix_spawn needs argv to end with null; the first element repeats the path as
                // the program name.
                var arguments = new[]
                {
                    launchPath,
                    argument,
                    null,
                };
                var envp = GetEnvironmentVariablesPair();
                result = posix_spawn(out var pid, launchPath, IntPtr.Zero, ref attr, arguments, envp);
                return result == 0 ? pid : -result;
            }
            finally
            {
                // Destroys the attribute object on every path once init has succeeded, including
                // the early return.
                posix_spawnattr_destroy(ref attr);
            }
        }

        /// <summary>
        /// Builds a null-terminated envp array of key, StringTable.Fe(), value strings; its length
        /// is count + 1 so that the last slot stays null.
        /// </summary>
        private static string[] GetEnvironmentVariablesPair() {
            var vars = System.Environment.GetEnvironmentVariables();
            var result = new string[vars.Count + 1];
            var i = 0;
            foreach (System.Collections.DictionaryEntry entry in vars) {
                result[i++] = entry.Key + StringTable.Fe() + entry.Value;
            }
            result[i] = null;
            return result;
        }

        /// <summary>
        /// Runs the tool from StringTable.FF() with the zip, an option from StringTable.Ff() and
        /// the target folder, blocking until it exits. Only a zero status returns the expected
        /// bundle path under that folder.
        /// </summary>
        private FileInfo UnzipUpdateBundle(string updateBundleLocation, string expectedUnzippedBundleLocation)
        {
            var dittoProcess = new NSTask {LaunchPath = StringTable.FF(), Arguments = new[] {updateBundleLocation, StringTable.Ff(), expectedUnzippedBundleLocation}};
            dittoProcess.Launch();
            dittoProcess.WaitUntilExit();
            if (dittoProcess.TerminationStatus != 0)
            {
                return null;
            }

            return new FileInfo(Path.Combine(expectedUnzippedBundleLocation, StringTable.FG()));
        }
    }
}
