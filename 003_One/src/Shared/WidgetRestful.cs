/*
 * Talks to the widget dashboard, news and project-group REST endpoints through clients built from
 * the shared cookie container and the current session token. Most calls get an IOneHttpClient from
 * DependencyService, configure it with a Create method, then send one request. Image methods save
 * files into the private or public documents folder and return early if the file already exists.
 * GetAllWidgetsForUser combines two lists: widgets the user has added and the dashboard's widget
 * list, whose order it keeps. Most failures are logged and turned into empty collections or null.
 */
using Mitaro3Toolkit;
using FFImageLoading;
using FFImageLoading.Config;
using Newtonsoft.Json;
using One.Dto;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;

namespace One.Shared
{
	public class WidgetRestful : IWidgetRestful
	{

		/// <summary>
		/// Static, so all instances share it; it is only decremented, allowing at most five SSL
		/// retries in total.
		/// </summary>
		private static int retrycount = 5;

		private string _token;
		private ModernHttpClient.NativeMessageHandler handler;
		readonly IMitaroLogger _mitaroLogger;
		/// <summary>
		/// Built once when the type is initialised, from the base address at that moment.
		/// </summary>
		private static Uri URI = new Uri(BASE_ADDRESS);

		readonly IAuthenticationManager _authenticationManager;

		const string HEADERPARAM_USERNAME = "X-OpenAM-Username";
		const string HEADERPARAM_PASSWORD = "X-OpenAM-Password";
		const string HEADERPARAM_CONTENT_TYPE_JSON = "application/json";
		const string HEADERPARAM_CONTENT_TYPE_JPG = "image/jpeg";
		const string HEADERPARAM_CONTENT_TYPE_PNG = "image/png";
		static string BASE_ADDRESS => ServerManager.WIDGET_BASE_ADDRESS; // API network test for Widget Service
		public static string WIDGET_URL => ServerManager.WIDGET_URL;
		static string URL_NEWS => ServerManager.URL_NEWS;
		/// <summary>
		/// Cookie store passed to every client this instance creates.
		/// </summary>
		CookieContainer cookies = new CookieContainer();

		public WidgetRestful()
		{
			_mitaroLogger = Mitaro3Toolkit.DependencyServiceManager.DependencyService.Get<IMitaroLogger>();
			_authenticationManager = AuthenticationManager.Instance;
			init();
		}

		/// <summary>
		/// Takes the token from the authentication manager. When a token exists, FFImageLoading's
		/// ImageService is initialised with an HttpClient using ImageLoadingClientHandler built
		/// from that token. With a null token, ImageService is left unconfigured here.
		/// </summary>
		private void init()
		{
			if (_authenticationManager != null)
			{
				string jwt = _authenticationManager.Token;
				_token = jwt;
				if (_token != null)
				{
					var config = new Configuration
					{
						HttpClient = new HttpClient(new ImageLoadingClientHandler(_token))
					};
					ImageService.Instance.Initialize(config);
				}
			}
		}
		/// <summary>
		/// Builds a native handler bound to the shared cookie container and logs any failure.
		/// </summary>
		private void createHandler()
		{
			try
			{
				handler = new ModernHttpClient.NativeMessageHandler();
				handler.CookieContainer = cookies;
			}
			catch (Exception ex)
			{
				_mitaroLogger.Error(ex.Message, ex);
				handler.Dispose();
			}
		}

		/// <summary>
		/// Refreshes _token, fetches dashboard/widgets, keeps widgets whose added flag is true and
		/// downloads their icons. It then walks the dashboard list and picks the matching added
		/// widget by id. If the added set is A, B, C and the dashboard returns C, A, X, the result
		/// is C, A. If nothing matches, all added widgets are returned.
		/// </summary>
		public async Task<ObservableCollection<WidgetDto>> GetAllWidgetsForUser()
		{
			_token = _authenticationManager.Token;
			ObservableCollection<WidgetDto> widgetDtos = new ObservableCollection<WidgetDto>();
			ObservableCollection<WidgetDto> widgetsIconAndPositions = new ObservableCollection<WidgetDto>();
			// Uses its own client instead of IOneHttpClient, so the connectivity check is not
			// applied here.
			HttpClient httpClient = new HttpClient(new ModernHttpClient.NativeMessageHandler
			{
				CookieContainer = cookies
			});

			httpClient.BaseAddress = new Uri(BASE_ADDRESS);
			var httpHeaders = httpClient.DefaultRequestHeaders;
			httpHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue(HEADERPARAM_CONTENT_TYPE_JSON));
			httpHeaders.Add("Cookie", "iplanetDirectoryPro=" + _token);
			httpClient.Timeout = TimeSpan.FromMinutes(5);
			if (httpClient == null)
				throw new ArgumentNullException(nameof(httpClient), "Client should not be null");

			try
			{
				// The path is appended directly after BASE_ADDRESS, with no separator inserted.
				Uri uri = new Uri($"{BASE_ADDRESS}dashboard/widgets");
				foreach (var w in await JsonParser.ParseWidgetDtos(await (await httpClient.GetAsync(uri)).Content.ReadAsStringAsync()))
				{
					if (w.added)
					{
						widgetDtos.Add(w);
					}
				}
				foreach (WidgetDto w in widgetDtos)
				{
					if (!String.IsNullOrEmpty(w.icon))
					{
						// Icons are fetched one after another into the private folder, sized 200
						// by 200 and cropped.
						await this.downloadImage(w, false, 200);
					}
				}
				// Cache icon from widget service.
				foreach (WidgetDto widget in await GetAllWidgetsForDashboard())
				{
					WidgetDto widgetIcon = widgetDtos.FirstOrDefault(w => w.id == widget.id);
					if (widgetIcon != null)
					{
						widgetsIconAndPositions.Add(widgetIcon);
					}
				}
			}
			catch (Exception ex)
			{
				_mitaroLogger.Error(ex.Message, ex);
				// An exception message containing "SSL" restarts the whole method and returns the
				// retry's result. The first exception lacking "SSL", or any failure once the
				// counter is exhausted, falls through to the partial lists.
				if (ex.Message.Contains("SSL") && retrycount > 0)
				{
					retrycount--;
					return await GetAllWidgetsForUser();
				}
			}
			if (widgetsIconAndPositions.Count > 0)
			{
				return widgetsIconAndPositions;
			}
			return widgetDtos;

		}
		/// <summary>
		/// GETs WIDGET_URL through the widget client, parses the widgets and caches their icons.
		/// When offline, GetAsync yields null and reading Content throws. That exception is caught,
		/// so an empty or partly filled list comes back.
		/// </summary>
		public async Task<ObservableCollection<WidgetDto>> GetAllWidgetsForDashboard()
		{
			ObservableCollection<WidgetDto> widgetDtos = new ObservableCollection<WidgetDto>();

			IOneHttpClient httpClient = Mitaro3Toolkit.DependencyServiceManager.DependencyService.Get<IOneHttpClient>();
			httpClient.CreateClientWidgetRestful(cookies, BASE_ADDRESS, _token);
			if (httpClient == null)
				throw new ArgumentNullException(nameof(httpClient), "Client should not be null");
			Uri resturi = new Uri(WIDGET_URL);
			HttpResponseMessage getResponse;
			try
			{
				getResponse = await httpClient.GetAsync(resturi);
				// Writes to the console the names of cookies the shared container holds for this
				// URI.
				IEnumerable<Cookie> responseCookies = cookies.GetCookies(resturi).Cast<Cookie>();
				System.Console.WriteLine("Test");
				foreach (Cookie cookie in responseCookies)
				{ 
					System.Console.WriteLine("Cookies First Request" + cookie.Name); 
				};

				widgetDtos = await JsonParser.ParseWidgetDtos(await getResponse.Content.ReadAsStringAsync());
				foreach (WidgetDto w in widgetDtos)
				{
					if (!String.IsNullOrEmpty(w.icon))
					{
						await this.downloadImage(w, false, 200);
					}
				}
			}
			catch (Exception ex)
			{
				_mitaroLogger.Error(ex.Message, ex);
			}

			return widgetDtos;
		}

		/// <summary>
		/// POSTs one widget serialised as JSON to the dashboard endpoint. StringContent is sent
		/// with its default text/plain type, the response is not read and exceptions are only
		/// logged.
		/// </summary>
		public async Task SetWidgetConfiguration(WidgetDto dto)
		{
			IOneHttpClient httpClient = Mitaro3Toolkit.DependencyServiceManager.DependencyService.Get<IOneHttpClient>();
			httpClient.CreateClientWidgetRestful(cookies, BASE_ADDRESS, _token);
			if (httpClient == null)
				throw new ArgumentNullException(nameof(httpClient), "Client should not be null");
			Uri uri = new Uri($"{BASE_ADDRESS}/dashboard");
			try
			{
				string postContent = JsonConvert.SerializeObject(dto);
				HttpResponseMessage getResponse = await httpClient.PostAsync(uri, new StringContent(postContent));
			}
			catch (Exception ex)
			{
				_mitaroLogger.Error(ex.Message, ex);
			}
		}

		/// <summary>
		/// Same as SetWidgetConfiguration, but the whole collection is serialised as a JSON array.
		/// </summary>
		public async Task SetWidgetsConfiguration(ObservableCollection<WidgetDto> widgetDtos)
		{
			IOneHttpClient httpClient = Mitaro3Toolkit.DependencyServiceManager.DependencyService.Get<IOneHttpClient>();
			httpClient.CreateClientWidgetRestful(cookies, BASE_ADDRESS, _token);
			if (httpClient == null)
				throw new ArgumentNullException(nameof(httpClient), "Client should not be null");
			Uri uri = new Uri($"{BASE_ADDRESS}/dashboard");
			try
			{
				string postContent = JsonConvert.SerializeObject(widgetDtos);
				HttpResponseMessage getResponse = await httpClient.PostAsync(uri, new StringContent(postContent));
			}
			catch (Exception ex)
			{
				_mitaroLogger.Error(ex.Message, ex);
			}
		}
		public async Task DeleteWidgetFromDashboard(string widgetId)
		{
			IOneHttpClient httpClient = Mitaro3Toolkit.DependencyServiceManager.DependencyService.Get<IOneHttpClient>();
			httpClient.CreateClientWidgetRestful(cookies, BASE_ADDRESS, _token);
			if (httpClient == null)
				throw new ArgumentNullException(nameof(httpClient), "Client should not be null");
			// The widget id is inserted into the path as given, without escaping.
			Uri uri = new Uri($"{BASE_ADDRESS}/dashboard/widgets/{widgetId}");
			try
			{
				HttpResponseMessage deleteResponse = await httpClient.DeleteAsync(uri);
			}
			catch (Exception ex)
			{
				_mitaroLogger.Error(ex.Message, ex);
			}
		}
		/// <summary>
		/// Caches a widget icon under its DisplayedWidgetIcon name, skipping the download if that
		/// file exists. A positive downsizeRate adds a square crop query: 200 gives
		/// "?width=200&amp;height=200&amp;crop=true".
		/// </summary>
		public async Task downloadImage(WidgetDto widget, bool inPublicFolder, int downsizeRate)
		{
			if (inPublicFolder)
			{
				if (CommonUtils.FileExists(Path.Combine(CommonUtils.getPublicDocumentsPath(), widget.DisplayedWidgetIcon)))
				{
					return;
				}
			}
			else
			{
				if (CommonUtils.FileExists(Path.Combine(CommonUtils.getDocumentsPath(), widget.DisplayedWidgetIcon)))
				{
					return;
				}
			}
			string iconUrl = widget.icon;
			if (downsizeRate > 0)
			{
				iconUrl += "?width=" + downsizeRate + "&height=" + downsizeRate + "&crop=true";
			}
			string tokenglobal = "iPlanetDirectoryPro=" + _token;
			IOneHttpClient httpClient = Mitaro3Toolkit.DependencyServiceManager.DependencyService.Get<IOneHttpClient>();
			// The icon URL doubles as the base address; the request below still uses the absolute
			// URL.
			httpClient.CreateClientChatRestful(iconUrl, _token);

			HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, iconUrl);
			request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue(HEADERPARAM_CONTENT_TYPE_JPG));
			request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue(HEADERPARAM_CONTENT_TYPE_PNG));
			// Besides the client's Bearer header, this request carries the token again as a
			// cookie.
			request.Headers.Add("Cookie", tokenglobal);

			// Must come after CreateClientChatRestful, which would otherwise leave the five-minute
			// timeout.
			httpClient.Timeout = TimeSpan.FromMinutes(1);

			try
			{
				HttpResponseMessage response = await httpClient.SendAsync(request);
				// A non-200 status, or a null response when offline, leaves no file. The null case
				// throws inside the try and is logged.
				if (response.StatusCode != HttpStatusCode.OK)
				{
					_mitaroLogger.Warning("Error WidgetRestful downloadImage() " + widget.icon + " StatusCode = " + response.StatusCode.ToString());
					return;
				}
				CommonUtils.saveByteArray(await response.Content.ReadAsByteArrayAsync(), widget.DisplayedWidgetIcon, inPublicFolder);
			}
			catch (Exception ex)
			{
				_mitaroLogger.Error(ex.Message, ex);
			}
		}

		/// <summary>
		/// Returns null when offline, on a non-success status, or when the body is null; otherwise
		/// returns the deserialised news list.
		/// </summary>
		public async Task<List<NewsDto>> GetAllNews()
		{
			IOneHttpClient httpClient = Mitaro3Toolkit.DependencyServiceManager.DependencyService.Get<IOneHttpClient>();
			httpClient.CreateClientWidgetRestful(cookies, URL_NEWS, _token);
			HttpResponseMessage getResponse = await httpClient.GetAsync(new Uri(URL_NEWS));

			if (getResponse != null && getResponse.IsSuccessStatusCode)
			{
				string result = await getResponse.Content.ReadAsStringAsync();
				if (result != null)
				{
					List<NewsDto> newsList = JsonConvert.DeserializeObject<List<NewsDto>>(result);
					return newsList;
				}
			}
			
			return null;
		}

		/// <summary>
		/// Same pattern as GetAllNews, for all comments of one news item.
		/// </summary>
		public async Task<AllCommentsForNewsDto> GetAllCommentsForNewsRemote(string newsId)
		{
			IOneHttpClient httpClient = Mitaro3Toolkit.DependencyServiceManager.DependencyService.Get<IOneHttpClient>();
			httpClient.CreateClientWidgetRestful(cookies, URL_NEWS, _token);
			HttpResponseMessage getResponse = await httpClient.GetAsync(new Uri(URL_NEWS + "/comments/all/" + newsId));
			if (getResponse != null && getResponse.IsSuccessStatusCode)
			{
				string result = await getResponse.Content.ReadAsStringAsync();
				if (result != null)
				{
					AllCommentsForNewsDto allNewsComments = JsonConvert.DeserializeObject<AllCommentsForNewsDto>(result);
					return allNewsComments;
				}
			}
			
			return null;
		}

		/// <summary>
		/// Same pattern as GetAllNews, for the likes of one news item.
		/// </summary>
		public async Task<LikeDto> GetLikesForNews(string newsId)
		{
			IOneHttpClient httpClient = Mitaro3Toolkit.DependencyServiceManager.DependencyService.Get<IOneHttpClient>();
			httpClient.CreateClientWidgetRestful(cookies, URL_NEWS, _token);
			HttpResponseMessage getResponse = await httpClient.GetAsync(new Uri(URL_NEWS + "/likes/" + newsId));
			if (getResponse != null && getResponse.IsSuccessStatusCode)
			{
				string result = await getResponse.Content.ReadAsStringAsync();
				if (result != null)
				{
					LikeDto likesDto = JsonConvert.DeserializeObject<LikeDto>(result);
					return likesDto;
				}
			}
			
			return null;
		}

		/// <summary>
		/// Caches any image under the file-name part of imagePath. For example, ".../b.png" with
		/// width 100 and height 50 requests "b.png?width=100&amp;height=50&amp;crop=false" and
		/// saves it as "b.png". The size query is added only when both dimensions are positive. A
		/// non-OK status is logged as an error.
		/// </summary>
		public async Task DownloadImage(string imagePath, bool inPublicFolder, int width, int height)
		{
			if (inPublicFolder)
			{
				if (CommonUtils.FileExists(Path.Combine(CommonUtils.getPublicDocumentsPath(), Path.GetFileName(imagePath))))
				{
					return;
				}
			}
			else
			{
				if (CommonUtils.FileExists(Path.Combine(CommonUtils.getDocumentsPath(), Path.GetFileName(imagePath))))
				{
					return;
				}
			}
			string iconUrl = imagePath;
			if (width > 0 && height > 0)
			{
				iconUrl += "?width=" + width + "&height=" + height + "&crop=false";
			}
			string tokenglobal = "iPlanetDirectoryPro=" + _token;
			IOneHttpClient httpClient = Mitaro3Toolkit.DependencyServiceManager.DependencyService.Get<IOneHttpClient>();
			httpClient.CreateClientChatRestful(iconUrl, _token);

			HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, iconUrl);
			request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue(HEADERPARAM_CONTENT_TYPE_JPG));
			request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue(HEADERPARAM_CONTENT_TYPE_PNG));
			request.Headers.Add("Cookie", tokenglobal);

			httpClient.Timeout = TimeSpan.FromMinutes(1);

			try
			{
				HttpResponseMessage response = await httpClient.SendAsync(request);
				if (response.StatusCode != HttpStatusCode.OK)
				{
					Exception ex = new Exception(response.StatusCode.ToString());
					_mitaroLogger.Error(response.StatusCode.ToString(), ex);
					return;
				}
				CommonUtils.saveByteArray(await response.Content.ReadAsByteArrayAsync(), Path.GetFileName(imagePath), inPublicFolder);
			}
			catch (Exception ex)
			{
				_mitaroLogger.Error(ex.Message, ex);
			}
		}

		/// <summary>
		/// POSTs a body built by string concatenation with single-quoted names and ignores the
		/// response.
		/// </summary>
		public async Task SaveNewsLike(string newsId)
		{
			IOneHttpClient httpClient = Mitaro3Toolkit.DependencyServiceManager.DependencyService.Get<IOneHttpClient>();
			httpClient.CreateClientWidgetRestful(cookies, URL_NEWS, _token);
			var result = await httpClient.PostAsync(new Uri(URL_NEWS + "/likes/" + newsId), 
				new StringContent("{'newsId':'" + newsId + "'}"));
		}
		/// <summary>
		/// DELETEs the like for the news item; the response is ignored.
		/// </summary>
		public async Task DeleteNewsLike(string newsId)
		{
			IOneHttpClient httpClient = Mitaro3Toolkit.DependencyServiceManager.DependencyService.Get<IOneHttpClient>();
			httpClient.CreateClientWidgetRestful(cookies, URL_NEWS, _token);
			var result = await httpClient.DeleteAsync(new Uri(URL_NEWS + "/likes/" + newsId));
		}

		/// <summary>
		/// POSTs the comment and copies the server's commentId into the caller's NewsCommentDto.
		/// There is no try block, so a null response when offline makes the Content read throw to
		/// the caller.
		/// </summary>
		public async Task SaveNewsComment(NewsCommentDto newsComment)
		{
			IOneHttpClient httpClient = Mitaro3Toolkit.DependencyServiceManager.DependencyService.Get<IOneHttpClient>();
			httpClient.CreateClientWidgetRestful(cookies, URL_NEWS, _token);
			var httpResponse = await httpClient.PostAsync(new Uri(URL_NEWS + "/comments"),
				new StringContent(JsonConvert.SerializeObject(new { newsId = newsComment.NewsId, commentValue = newsComment.CommentValue })));
			string result = await httpResponse.Content.ReadAsStringAsync();
			if (result != null)
			{
				One.Dto.CommentResponseDto commentResponse = JsonConvert.DeserializeObject<One.Dto.CommentResponseDto>(result);
				if (commentResponse != null)
				{
					newsComment.Id = commentResponse.commentId;
				}
			}
			
		}

		/// <summary>
		/// Fetches the group's users and downloads each non-empty user image at size 200 through
		/// IChatRestful. Exceptions are not caught here.
		/// </summary>
		public async Task<List<ProjectGroupUserDto>> GetProjectGroupUserDtos(string projectGroupId)
		{
			IOneHttpClient httpClient = Mitaro3Toolkit.DependencyServiceManager.DependencyService.Get<IOneHttpClient>();
			httpClient.CreateClientWidgetRestful(cookies, ServerManager.WIDGET_BASE_ADDRESS, _token);
			HttpResponseMessage getResponse = await httpClient.GetAsync(new Uri(Mitaro3Toolkit.ServerManager.WIDGET_BASE_ADDRESS + "/projectgroupusers/" + projectGroupId));
			string result = await getResponse.Content.ReadAsStringAsync();
			List<ProjectGroupUserDto> projectGroupUserDtos = await JsonParser.ParseProjectGroupUserDtosAsync(result);
			IChatRestful chatRestful = Mitaro3Toolkit.DependencyServiceManager.DependencyService.Get<IChatRestful>();
			foreach (ProjectGroupUserDto projectGroupUserDto in projectGroupUserDtos)
			{
				if (projectGroupUserDto.user != null)
				{
					if(!string.IsNullOrEmpty(projectGroupUserDto.user.image))
					await chatRestful.downloadImage(projectGroupUserDto.user.image, false, 200);
				}
			}
			return projectGroupUserDtos;

		}
	}
}
