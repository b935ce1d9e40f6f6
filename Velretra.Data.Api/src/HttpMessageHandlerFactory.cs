using System.Net;
using System.Net.Http;

namespace Velretra.Data.Api;

public class HttpMessageHandlerFactory : IHttpMessageHandlerFactory
{
    /// <summary>
    /// Only the proxy flag differs between the two clients; compression is always enabled so gzip
    /// or deflate responses are decoded transparently.
    /// </summary>
    public HttpMessageHandler CreateHttpMessageHandler(bool useIeProxyConfig, bool useCookies)
    {
        // If the application's configuration settings contain a proxy setting, the static WebRequest.DefaultWebProxy property is initialized to that absolute URI, and all HttpWebRequest objects use these proxy settings.
        // If the application's configuration settings do not contain a proxy setting, the static WebRequest.DefaultWebProxy property is initialized with the Web proxy settings imported from the user's Internet Explorer settings.
        return new HttpClientHandler
        {
            UseProxy = useIeProxyConfig,
            UseCookies = useCookies,
            AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate
        };
    }
}
