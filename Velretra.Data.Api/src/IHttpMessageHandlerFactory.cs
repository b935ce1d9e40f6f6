/*
 * Builds HttpMessageHandler instances with proxy and cookie use chosen per call.
 */
using System.Net.Http;

namespace Velretra.Data.Api
{
    public interface IHttpMessageHandlerFactory
    {
        HttpMessageHandler CreateHttpMessageHandler(bool useIeProxyConfig, bool useCookies);
    }
}
