/*
 * Offline calls complete with null instead of throwing, because every request first checks
 * CommonUtils.isInternetAvailable. All requests go through one HttpClient that each Create method
 * throws away and rebuilds: the widget variant sends a JSON Accept header and a session cookie,
 * and the chat variant sends JSON and image Accept types plus a Bearer token. Base address,
 * default headers and timeout live on that shared client, so callers must call a Create method
 * first and send requests after it.
 */
using Mitaro3Toolkit;
using ModernHttpClient;
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;

namespace One.Shared
{
	/// <summary>
	/// Thin wrapper over one HttpClient that checks connectivity before each call. With no
	/// connection every method's task yields null, so callers must check the result for null.
	/// </summary>
	public class OneHttpClient : IOneHttpClient
	{
		/// <summary>
		/// Media types for Accept headers; only the chat client adds the image types.
		/// </summary>
		private const string HEADERPARAM_CONTENT_TYPE_JSON = "application/json";
		private const string HEADERPARAM_CONTENT_TYPE_JPG = "image/jpeg";
		private const string HEADERPARAM_CONTENT_TYPE_PNG = "image/png";
		private const string HEADERPARAM_CONTENT_TYPE_GIF = "image/gif";

		/// <summary>
		/// Each Create call swaps this out, so a Timeout set before one is overwritten by that
		/// call's five minutes.
		/// </summary>
		private HttpClient _client = new HttpClient();
		public TimeSpan Timeout
		{
			get { return _client.Timeout; }
			set
			{
				if (_client.Timeout != value)
				{
					_client.Timeout = value;
				}
			}
		}

		/// <summary>
		/// Not async: passes the client's own task through, or returns an already completed task
		/// holding null.
		/// </summary>
		public Task<HttpResponseMessage> DeleteAsync(Uri requestUri)
		{
			if (CommonUtils.isInternetAvailable())
			{
				return _client.DeleteAsync(requestUri);
			}
			return Task.FromResult<HttpResponseMessage>(null);
		}

		public async Task<HttpResponseMessage> GetAsync(Uri requestUri)
		{
			if (CommonUtils.isInternetAvailable())
			{
				return await _client.GetAsync(requestUri);
			}
			return null;
		}

		public async Task<string> GetStringAsync(Uri requestUri)
		{
			if (CommonUtils.isInternetAvailable())
			{
				return await _client.GetStringAsync(requestUri);
			}
			return null;
		}

		public async Task<HttpResponseMessage> PostAsync(Uri requestUri, HttpContent content)
		{
			if (CommonUtils.isInternetAvailable())
			{
				return await _client.PostAsync(requestUri, content);
			}
			return null;
		}
		public async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request)
		{
			if (CommonUtils.isInternetAvailable())
			{
				return await _client.SendAsync(request);
			}
			return null;
		}
		/// <summary>
		/// Builds a widget-service client: absolute base address, JSON Accept, session cookie
		/// header and five-minute timeout. A malformed base_address throws out of this method.
		/// </summary>
		public void CreateClientWidgetRestful(CookieContainer cookies, string base_address, string token)
		{
			var handler = new NativeMessageHandler();

			handler.CookieContainer = cookies;
			_client = new HttpClient(new HttpClientHandler());

			_client.BaseAddress = new Uri(base_address);
			var httpHeaders = _client.DefaultRequestHeaders;
			httpHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue(HEADERPARAM_CONTENT_TYPE_JSON));
			// A default header, so every request from this client carries it; token "abc" gives
			// "iplanetDirectoryPro=abc".
			httpHeaders.Add("Cookie", "iplanetDirectoryPro=" + token);
			_client.Timeout = TimeSpan.FromMinutes(5);
		}

		/// <summary>
		/// Builds a chat or image client authorised by a Bearer token. Any exception is swallowed.
		/// If the base address is invalid, the Uri throws before the assignment completes, so
		/// _client keeps the previous client.
		/// </summary>
		public void CreateClientChatRestful(string base_address, string token)
		{
			try
			{
				_client = new HttpClient(new NativeMessageHandler())
				{
					BaseAddress = new Uri(base_address)
				};
				var authentication = Mitaro3Toolkit.DependencyServiceManager.DependencyService.Get<ILogoutManager>();
				var httpHeaders = _client.DefaultRequestHeaders;
				httpHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue(HEADERPARAM_CONTENT_TYPE_JSON));
				httpHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue(HEADERPARAM_CONTENT_TYPE_JPG));
				httpHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue(HEADERPARAM_CONTENT_TYPE_PNG));
				httpHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue(HEADERPARAM_CONTENT_TYPE_GIF));
				httpHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
				// Once a fresh chat client is built, the logout manager's re-login flag is
				// cleared.
				if (authentication.IsReLogin)
				{
					authentication.IsReLogin = false;
				}
				_client.Timeout = TimeSpan.FromMinutes(5);
			}
			catch (Exception)
			{
			}
		}
	}
}
