using System.Net;
using System.Net.Http;

namespace PelviLio.Core;

public static class NetHttp
{
    public static HttpClient Create(TimeSpan timeout)
    {
        // Requests bypass the system proxy and always connect directly.
        var h = new HttpClientHandler
        {
            UseProxy = false,
            Proxy = null,
            AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate,
        };
        return new HttpClient(h) { Timeout = timeout };
    }
}
