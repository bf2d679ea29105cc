/*
 * Two overloads switch either a RestSharp client or an HttpClientHandler between a direct
 * connection and the system proxy.
 */
using System.Net;
using System.Net.Http;
using RestSharp;

namespace fenvoZo.Core
{
    public static class ProxyExtensions
    {
        /// <summary>
        /// true：不使用代理，直接连接
        /// </summary>
        public static void NoProxy(this RestClient client, bool noProxy)
        {
            // A WebProxy built with no address sends requests directly; otherwise the system
            // default proxy is used.
            client.Proxy = noProxy ? new WebProxy() : WebRequest.DefaultWebProxy;
        }

        /// <summary>
        /// true：不使用代理，直接连接
        /// </summary>
        public static void NoProxy(this HttpClientHandler handler, bool noProxy)
        {
            // False makes the handler connect directly; true leaves whatever proxy the handler
            // already has.
            handler.UseProxy = !noProxy;
        }
    }
}
