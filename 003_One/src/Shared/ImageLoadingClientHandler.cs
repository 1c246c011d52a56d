/*
 * Sends every request it handles with a 200x200 crop query and a token cookie. connect in the
 * notification manager builds one per token and gives it to the image service.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using ModernHttpClient;

namespace One.Shared
{
    public class ImageLoadingClientHandler : NativeMessageHandler
    {
        readonly string _token;

        public ImageLoadingClientHandler(string token)
        {
            if (token == null)
                throw new ArgumentNullException("getToken");
            _token = token;
        }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var cookieValue = "iPlanetDirectoryPro=" + _token;
			// The query is appended to the full URI text, so /img/1 becomes
			// /img/1?width=200&height=200&crop=true.
			var url = request.RequestUri.ToString() + "?width=200&height=200&crop=true";
			request.RequestUri = new Uri(url);
			request.Headers.Add("Cookie", cookieValue);
            return await base.SendAsync(request, cancellationToken);
        }
    }
}
