// Stand-in for Xamarin.Mac's Foundation file, bundle, process and HTTP classes, doing the real work
// with .NET: file URLs, the item replacement that swaps a bundle, a child process, and an HTTP
// handler whose server trust can be overridden.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Security;

namespace Foundation
{
    public class NSError : NSObject
    {
        public NSError(string description)
        {
            this.Description = description;
        }

        public string Description { get; }
    }

    public class NSUrl : NSObject
    {
        public NSUrl(string urlString)
        {
            this.AbsoluteString = urlString;
        }

        public string AbsoluteString { get; }

        public string Path { get; private set; }

        public static NSUrl CreateFileUrl(string path, bool isDir, NSUrl relativeToUrl)
        {
            return new NSUrl(new Uri(path).AbsoluteUri) { Path = path };
        }
    }

    /// <summary>
    /// The running app's bundle: the program's folder unless set otherwise; its Info dictionary is empty.
    /// </summary>
    public class NSBundle : NSObject
    {
        public static NSBundle MainBundle { get; } = new NSBundle { BundlePath = AppContext.BaseDirectory.TrimEnd('/') };

        public string BundlePath { get; set; }

        public Dictionary<string, NSObject> InfoDictionary { get; } = new Dictionary<string, NSObject>();

        public NSObject ObjectForInfoDictionary(string key)
        {
            return this.InfoDictionary.TryGetValue(key, out NSObject value) ? value : null;
        }
    }

    [Flags]
    public enum NSFileManagerItemReplacementOptions
    {
        None = 0,
        WithoutDeletingBackupItem = 2,
    }

    public class NSFileManager : NSObject
    {
        public static NSFileManager DefaultManager { get; } = new NSFileManager();

        /// <summary>
        /// Puts the new item in the original's place: the original is moved to the backup name,
        /// the new item moved in, and the backup deleted.
        /// </summary>
        public bool Replace(NSUrl originalItem, NSUrl newItem, string backupItemName, NSFileManagerItemReplacementOptions options, out NSUrl resultingURL, out NSError error)
        {
            resultingURL = null;
            error = null;
            string backup = Path.Combine(Path.GetDirectoryName(originalItem.Path), backupItemName);
            try
            {
                Directory.Move(originalItem.Path, backup);
                Directory.Move(newItem.Path, originalItem.Path);
                if (!options.HasFlag(NSFileManagerItemReplacementOptions.WithoutDeletingBackupItem)) Directory.Delete(backup, true);
                resultingURL = originalItem;
                return true;
            }
            catch (Exception ex)
            {
                error = new NSError(ex.Message);
                return false;
            }
        }
    }

    public class NSTask : NSObject
    {
        private Process process;

        public string LaunchPath { get; set; }
        public string[] Arguments { get; set; }
        public int TerminationStatus => this.process.ExitCode;

        public void Launch()
        {
            ProcessStartInfo start = new ProcessStartInfo(this.LaunchPath);
            foreach (string argument in this.Arguments) start.ArgumentList.Add(argument);
            this.process = Process.Start(start);
        }

        public void WaitUntilExit()
        {
            this.process.WaitForExit();
        }
    }

    public delegate bool NSUrlSessionHandlerTrustOverrideCallback(NSUrlSessionHandler sender, SecTrust trust);

    /// <summary>
    /// Sends requests with .NET's handler; a server certificate that fails validation is accepted
    /// only when TrustOverride says so.
    /// </summary>
    public class NSUrlSessionHandler : HttpMessageHandler
    {
        private readonly HttpMessageInvoker inner;

        public NSUrlSessionHandler()
        {
            SocketsHttpHandler handler = new SocketsHttpHandler();
            handler.SslOptions.RemoteCertificateValidationCallback = (sender, certificate, chain, errors) => errors == System.Net.Security.SslPolicyErrors.None || this.TrustOverride?.Invoke(this, new SecTrust(certificate)) == true;
            this.inner = new HttpMessageInvoker(handler);
        }

        public NSUrlSessionHandlerTrustOverrideCallback TrustOverride { get; set; }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            return this.inner.SendAsync(request, cancellationToken);
        }
    }
}

namespace Security
{
    public class SecTrust
    {
        public SecTrust(System.Security.Cryptography.X509Certificates.X509Certificate certificate)
        {
            this.Certificate = certificate;
        }

        public System.Security.Cryptography.X509Certificates.X509Certificate Certificate { get; }
    }
}
