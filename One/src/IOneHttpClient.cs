/*
 * HTTP client contract with methods shaped like HttpClient's GetStringAsync, GetAsync, PostAsync,
 * DeleteAsync and SendAsync, plus a settable Timeout. Two Create methods set the client up with a
 * base address and token.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

namespace One
{
    public interface IOneHttpClient
    {
        Task<string> GetStringAsync(Uri requestUri);
        Task<HttpResponseMessage> GetAsync(Uri requestUri);
        Task<HttpResponseMessage> PostAsync(Uri requestUri, HttpContent content);
        Task<HttpResponseMessage> DeleteAsync(Uri requestUri);
        Task<HttpResponseMessage> SendAsync(HttpRequestMessage request);
        /// <summary>
        /// The widget variant alone also receives a CookieContainer.
        /// </summary>
        void CreateClientWidgetRestful(CookieContainer cookies, string base_address, string token);
        void CreateClientChatRestful(string base_address, string token);
        TimeSpan Timeout { get; set; }
    }
}
