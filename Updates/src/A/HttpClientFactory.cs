using System.Net.Http;
using Foundation;

namespace A
{
    public static class HttpClientFactory
    {
        /// <summary>
        /// An HTTP client on the platform's handler; the name only labels it.
        /// </summary>
        public static HttpClient Create(string name)
        {
            return new HttpClient(new NSUrlSessionHandler(), true);
        }
    }
}
