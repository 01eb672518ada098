/*
 * Creates HttpClient objects over an NSUrlSessionHandler whose TrustOverride is AcceptAnyTrust,
 * which returns true for every trust object; each client disposes its handler.
 */
using System.Net.Http;
using A;
using Foundation;
using Security;

namespace Updates
{
    public class TrustAllHttpClientFactory : HttpClientFactoryBase
    {
        public HttpClient CreateClient(string logPrefix)
        {
            var handler = new NSUrlSessionHandler();
            handler.TrustOverride = AcceptAnyTrust;
            return new HttpClient(handler, true);
        }

        internal static bool AcceptAnyTrust(NSUrlSessionHandler sender, SecTrust trust)
        {
            return true;
        }
    }
}
