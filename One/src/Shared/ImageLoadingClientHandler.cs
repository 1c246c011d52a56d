/*
 * HTTP handler for image downloads: every outgoing request gets fixed 200x200 crop parameters
 * added to its URL and carries the token as a session cookie before the native handler sends it.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using ModernHttpClient;

namespace One.Shared
{
    public class ImageLoadingClientHandler : NativeMessageHandler
    {
        private readonly string _token;
        /// <summary>
        /// The token is fixed for the life of the handler, so a new token needs a new handler,
        /// which the websocket manager's connect creates each time.
        /// </summary>
        public ImageLoadingClientHandler(string token)
        {
            if (token == null) throw new ArgumentNullException("getToken");
            _token = token;
        }

        protected override async Task<System.Net.Http.HttpResponseMessage> SendAsync(
                                                System.Net.Http.HttpRequestMessage request,
                                                CancellationToken cancellationToken)
        {
            var cookieContainer = $"iPlanetDirectoryPro={_token}";
            // Only url parameter benefit from caching
            var urlWithParameters = $"{request.RequestUri}?width=200&height=200&crop=true";

            // The parameters are appended as text, so /img/a.png becomes
            // /img/a.png?width=200&height=200&crop=true, and the URI is rebuilt from that string.
            request.RequestUri = new Uri(urlWithParameters);
            request.Headers.Add("Cookie", cookieContainer);

            var response = await base.SendAsync(request, cancellationToken);

            return response;
        }
    }
}
