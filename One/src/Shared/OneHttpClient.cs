/*
 * Wraps one replaceable HttpClient and lets requests through only when CommonUtils reports an
 * internet connection; otherwise each request method yields null instead of a response. The client
 * starts as a default HttpClient. CreateClientWidgetRestful or CreateClientChatRestful swap it for
 * a new one on a NativeMessageHandler, with a base address, JSON Accept header, token Cookie
 * header and five-minute timeout. Requests made after a swap use the new client, so relative URIs
 * resolve against its base address. Timeout reads and writes whichever client is current, so a
 * value set before a swap is overwritten.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;

using Mitaro3Toolkit;

using ModernHttpClient;

using Xamarin.Forms;

namespace One.Shared
{
    public class OneHttpClient : IOneHttpClient
    {
        #region CONST
        private const string HEADERPARAM_CONTENT_TYPE_JSON = "application/json";
        private const string HEADERPARAM_CONTENT_TYPE_JPG = "image/jpeg";
        private const string HEADERPARAM_CONTENT_TYPE_PNG = "image/png";
        private const string HEADERPARAM_CONTENT_TYPE_GIF = "image/gif";
        #endregion

        #region MEMBERS
        /// <summary>
        /// Replaced whole by the two Create methods; every request method reads this field at call
        /// time.
        /// </summary>
        private HttpClient _client = new HttpClient();

        #endregion

        #region PROPERTIES

        public TimeSpan Timeout
        {
            get
            {
                return _client.Timeout;
            }
            set
            {
                // HttpClient throws if Timeout is changed after its first request, so skipping an
                // equal value avoids that for no-op sets.
                if (_client.Timeout != value)
                {
                    _client.Timeout = value;
                }
            }
        }

        #endregion

        #region SERVICES

        /// <summary>
        /// With no connection this returns a Task holding null, so callers must check the result
        /// before using it.
        /// </summary>
        public Task<HttpResponseMessage> DeleteAsync(Uri requestUri)
        {
            if (CommonUtils.isInternetAvailable())
            {
                return _client.DeleteAsync(requestUri);
            }
            return Task.FromResult<HttpResponseMessage>(null);
        }

        /// <summary>
        /// Same offline rule as DeleteAsync: a null result when there is no connection.
        /// </summary>
        public async Task<HttpResponseMessage> GetAsync(Uri requestUri)
        {
            if (CommonUtils.isInternetAvailable())
            {
                HttpResponseMessage response = await _client.GetAsync(requestUri);
                return response;
            }
            return null;
        }

        /// <summary>
        /// HttpClient.GetStringAsync throws for a non-success status code; only the offline case
        /// returns null.
        /// </summary>
        public async Task<string> GetStringAsync(Uri requestUri)
        {
            if (CommonUtils.isInternetAvailable())
            {
                string retString = await _client.GetStringAsync(requestUri);
                return retString;
            }
            return null;
        }

        public async Task<HttpResponseMessage> PostAsync(Uri requestUri, HttpContent content)
        {
            if (CommonUtils.isInternetAvailable())
            {
                HttpResponseMessage response = await _client.PostAsync(requestUri, content);
                return response;
            }
            return null;
        }

        /// <summary>
        /// Offline, the request message is never sent and null is returned.
        /// </summary>
        public async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request)
        {
            if (CommonUtils.isInternetAvailable())
            {
                HttpResponseMessage response = await _client.SendAsync(request);
                return response;
            }

            return null;
        }

        #endregion


        #region Widget Restful Service
        public void CreateClientWidgetRestful(CookieContainer cookies, string base_address, string token)
        {
            var widgetClientHandler = new NativeMessageHandler();
            // The caller's CookieContainer is attached to the handler of the new client.
            widgetClientHandler.CookieContainer = cookies;

            HttpClient client = new HttpClient(widgetClientHandler);

            client.BaseAddress = new System.Uri(base_address);

            client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue(HEADERPARAM_CONTENT_TYPE_JSON));
            // The token goes in a raw Cookie header on every request; a null token still adds the
            // name with an empty value.
            client.DefaultRequestHeaders.Add("Cookie", "iplanetDirectoryPro=" + token);

            // Five minutes replaces HttpClient's default 100-second timeout.
            client.Timeout = TimeSpan.FromMinutes(5);

            // Assigned last, so an earlier exception, such as UriFormatException from a malformed
            // base address, propagates to the caller and leaves the previous client in use.
            _client = client;
        }
        #endregion

        #region Chat Restful Service
        /// <summary>
        /// Unlike the widget variant, this uses a handler with no cookie container, accepts JSON
        /// and three image types, and discards any exception, leaving the previous client in place.
        /// </summary>
        public void CreateClientChatRestful(string base_address, string token)
        {
            try
            {
                var chatClientHandler = new NativeMessageHandler();

                HttpClient client = new HttpClient(chatClientHandler);

                client.BaseAddress = new System.Uri(base_address);

                // Resolved so that building a chat client also clears the re-login flag.
                var logoutService = DependencyServiceManager.DependencyService.Get<ILogoutManager>();

                client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue(HEADERPARAM_CONTENT_TYPE_JSON));
                
                client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue(HEADERPARAM_CONTENT_TYPE_JPG));
                client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue(HEADERPARAM_CONTENT_TYPE_PNG));
                client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue(HEADERPARAM_CONTENT_TYPE_GIF));

                client.DefaultRequestHeaders.Add("Cookie", "iplanetDirectoryPro=" + token);

                if(logoutService.IsReLogin)
                {
                    logoutService.IsReLogin = false;
                }

                client.Timeout = TimeSpan.FromMinutes(5);

                // Only reached when every step above succeeded; otherwise the old client stays.
                _client = client;
            }
            catch (Exception)
            {
            }
        }
        #endregion
    }
}
