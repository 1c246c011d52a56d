/*
 * Talks to the widget dashboard and news REST services and caches their images in the app's
 * documents folders. Each call gets an IOneHttpClient from the dependency service, configures it
 * with the shared cookie container, a base address and the session token, and only then sends its
 * request. The token comes from AuthenticationManager: it is read once at construction and read
 * again by GetAllWidgetsForUser. Widget reads parse JSON into WidgetDto lists and fetch each icon
 * into local storage. Download helpers skip files that already exist, so repeated loads reuse
 * cached images.
 */
using Mitaro3Toolkit;
using One;
using One.Dto;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using One.Shared;
using Xamarin.Forms;
using  ModernHttpClient;
using Newtonsoft.Json;
using FFImageLoading;
using FFImageLoading.Config;

[assembly: Dependency(typeof(WidgetRestful))]

namespace One.Shared
{
    /// <summary>
    /// Registered with the Xamarin.Forms DependencyService through the assembly attribute above.
    /// Instances keep their own token and cookie container, but the retry counter is shared by all
    /// of them.
    /// </summary>
    public class WidgetRestful : IWidgetRestful
    {
        private const string HEADERPARAM_CONTENT_TYPE_JPG = "image/jpeg";
        private const string HEADERPARAM_CONTENT_TYPE_PNG = "image/png";
        /// <summary>
        /// Holds the last token read from the authentication manager. GetAllWidgetsForUser
        /// refreshes it; every other request uses whatever value it last held.
        /// </summary>
        private string _token = null;
        NativeMessageHandler handler;
        /// <summary>
        /// Static, so it is shared by all instances. It is only decremented in this class, so at
        /// most five SSL retries happen for the life of the process.
        /// </summary>
        private static int retrycount = 5;
        Mitaro3Toolkit.IMitaroLogger _mitaroLogger;
        private IAuthenticationManager _authenticationManager;


        /// <summary>
        /// Read from ServerManager on every access, so a server change is picked up by the next
        /// request.
        /// </summary>
        private static string URL_NEWS
        {
            get
            {
                return ServerManager.URL_NEWS;
            }
        }

        public WidgetRestful()
        {
            _mitaroLogger = DependencyServiceManager.DependencyService.Get<Mitaro3Toolkit.IMitaroLogger>();
            _authenticationManager = One.AuthenticationManager.Instance;
            init();
        }
        /// <summary>
        /// Points FFImageLoading's global ImageService at an HttpClient whose handler carries the
        /// token, which affects image loading across the whole app. This only happens if a token
        /// already exists when the object is constructed.
        /// </summary>
        private void init()
        {
            if (_authenticationManager != null)
            {
                _token = _authenticationManager.Token;
                if (_token != null)
                {
                    ImageService.Instance.Initialize(new Configuration
                    {
                        HttpClient = new HttpClient(new ImageLoadingClientHandler(_token))
                    });
                }
            }

        }
        #region ConstatntValues
        private const string HEADERPARAM_USERNAME = "X-OpenAM-Username";
        private const string HEADERPARAM_PASSWORD = "X-OpenAM-Password";
        private const string HEADERPARAM_CONTENT_TYPE_JSON = "application/json";
        private static string BASE_ADDRESS
        {
            get
            {
                return ServerManager.WIDGET_BASE_ADDRESS;
            }
        }
        /// <summary>
        /// Built once when the type is initialised, so it keeps the base address from that moment
        /// even though BASE_ADDRESS is read again each time.
        /// </summary>
        private static Uri URI = new Uri(BASE_ADDRESS);

        public static string WIDGET_URL
        {
            get
            {
                return ServerManager.WIDGET_URL;
            }
        }

        #endregion

        /// <summary>
        /// One container per instance, passed to every client created here. Cookies set by one
        /// response are therefore sent with later requests from the same instance.
        /// </summary>
        System.Net.CookieContainer cookies = new CookieContainer();


        /// <summary>
        /// Builds a native handler that shares the instance cookie container.
        /// </summary>
        private void createHandler()
        {
            try
            {
                handler = new NativeMessageHandler();
                handler.CookieContainer = cookies;

            }
            catch (Exception ex)
            {
                _mitaroLogger.Error(ex.Message, ex);

                handler.Dispose();
            }
        }
        /// <summary>
        /// Returns the user's added widgets in dashboard order. It fetches all widgets, keeps those
        /// with added set, downloads their icons, then walks the dashboard list and picks the
        /// matching added widgets. For example, added A, B, C and dashboard C, X, A give C, A. If
        /// no dashboard entry matches, the unordered A, B, C is returned instead.
        /// </summary>
        public async Task<ObservableCollection<WidgetDto>> GetAllWidgetsForUser()
        {
            // Reads the token again so the Cookie header and the later dashboard call use the
            // current session.
            _token = _authenticationManager.Token;
            ObservableCollection<WidgetDto> widgetDtos = new ObservableCollection<WidgetDto>();
            ObservableCollection<WidgetDto> widgetsIconAndPositions = new ObservableCollection<WidgetDto>();
            // A local handler, separate from the field, is created for each call. It still shares
            // the instance cookie container.
            NativeMessageHandler handler = new NativeMessageHandler();
            handler.CookieContainer = cookies;
            var client = new HttpClient(handler)
            {
                BaseAddress = new Uri(BASE_ADDRESS)
            };
            client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue(HEADERPARAM_CONTENT_TYPE_JSON));
            client.DefaultRequestHeaders.Add("Cookie", "iplanetDirectoryPro=" + _token);
            client.Timeout = TimeSpan.FromMinutes(5);
            if (client == null)
                throw new ArgumentNullException("httpClient", "Client should not be null");
            // BASE_ADDRESS is followed directly by the path with no separator added between them.
            string restUrl = $"{BASE_ADDRESS}dashboard/widgets";
            var resturi = new Uri(restUrl);
            try
            {
                // The body is parsed whatever the status code. A failed parse ends up in the catch
                // below.
                var response = await client.GetAsync(resturi);
                string resultJson = await response.Content.ReadAsStringAsync();
                var widgets = await JsonParser.ParseWidgetDtos(resultJson);
                foreach (WidgetDto widgetDto in widgets)
                {
                    if (widgetDto.added)
                    {
                        widgetDtos.Add(widgetDto);
                    }
                }
                // Icons are fetched one at a time as 200 px crops into the private documents
                // folder. Icons already on disk are skipped.
                foreach (WidgetDto widget in widgetDtos)
                {
                    if (!string.IsNullOrEmpty(widget.icon))
                    {
                        await downloadImage(widget, false, 200);
                    }
                }


                // This call downloads icons for its own list as well. Files already saved above
                // are skipped there.
                var dashBoardWidgets = await GetAllWidgetsForDashboard();

                foreach (WidgetDto widget in dashBoardWidgets)
                {
                    // Matching is by id only. A duplicate id in the added list yields its first
                    // entry.
                    WidgetDto widgetDto = widgetDtos.FirstOrDefault(w => w.id == widget.id);
                    if (widgetDto != null)
                    {
                        widgetsIconAndPositions.Add(widgetDto);
                    }
                }

            }


            catch (Exception ex)
            {
                _mitaroLogger.Error(ex.Message, ex);
                
                // Only failures whose message mentions SSL are retried, and only while the shared
                // counter is above zero. The retry starts the whole method again, token read
                // included, and its result is returned as is. Any other failure falls through and
                // returns whatever was collected before it.
                if (ex.Message.Contains("SSL") && retrycount > 0)
                {
                    retrycount--;
                    return await GetAllWidgetsForUser();                    
                }
            }
            if (widgetsIconAndPositions.Count > 0)
                return widgetsIconAndPositions;
            else
                return widgetDtos;
        }

        /// <summary>
        /// Fetches the dashboard widget list from WIDGET_URL using the cached token and downloads
        /// each icon. It returns an empty collection if the request or the parse fails.
        /// </summary>
        public async Task<ObservableCollection<WidgetDto>> GetAllWidgetsForDashboard()
        {
            ObservableCollection<WidgetDto> widgetDtos = new ObservableCollection<WidgetDto>();
            IOneHttpClient httpClient = DependencyServiceManager.DependencyService.Get<IOneHttpClient>();
            // The injected client must be configured before any request is sent. Every method
            // below follows this get, configure, send order.
            httpClient.CreateClientWidgetRestful(cookies, BASE_ADDRESS, _token);
            if (httpClient == null)
                throw new ArgumentNullException("httpClient", "Client should not be null");
            var resturi = new Uri(WIDGET_URL);
            try
            {
                var response = await httpClient.GetAsync(resturi);
                // Lists the cookies the shared container holds for this URI, including any from
                // earlier responses, and writes their names to the console.
                var responseCookies = cookies.GetCookies(resturi).Cast<Cookie>();
                System.Console.WriteLine("Test");
                foreach (Cookie cookie in responseCookies)
                {
                    System.Console.WriteLine("Cookies First Request" + cookie.Name);
                }
                string resultJson = await response.Content.ReadAsStringAsync();
                // The collection is replaced here. If an icon download then throws, the caller
                // still gets this parsed list.
                widgetDtos = await JsonParser.ParseWidgetDtos(resultJson);

                foreach (WidgetDto widget in widgetDtos)
                {
                    if (!string.IsNullOrEmpty(widget.icon))
                    {
                        await downloadImage(widget, false, 200);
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
        /// Posts a single widget serialized to JSON. StringContent is built without a media type,
        /// so the library default applies. The response is ignored, and failures are logged but not
        /// rethrown.
        /// </summary>
        public async Task SetWidgetConfiguration(WidgetDto dto)
        {
            IOneHttpClient httpClient = DependencyServiceManager.DependencyService.Get<IOneHttpClient>();
            httpClient.CreateClientWidgetRestful(cookies, BASE_ADDRESS, _token);
            if (httpClient == null)
                throw new ArgumentNullException("httpClient", "Client should not be null");
            string restUrl = $"{BASE_ADDRESS}/dashboard";
            var resturi = new Uri(restUrl);
            try
            {
                var json = JsonConvert.SerializeObject(dto);
                var response = await httpClient.PostAsync(resturi, new StringContent(json));
            }
            catch (Exception ex)
            {
                _mitaroLogger.Error(ex.Message, ex);
            }
        }

        /// <summary>
        /// Same as the single-widget version, except the whole collection is serialized, giving a
        /// JSON array.
        /// </summary>
        public async Task SetWidgetsConfiguration(ObservableCollection<WidgetDto> widgetDtos)
        {
            IOneHttpClient httpClient = DependencyServiceManager.DependencyService.Get<IOneHttpClient>();
            httpClient.CreateClientWidgetRestful(cookies, BASE_ADDRESS, _token);
            if (httpClient == null)
                throw new ArgumentNullException("httpClient", "Client should not be null");
            string restUrl = $"{BASE_ADDRESS}/dashboard";
            var resturi = new Uri(restUrl);
            try
            {
                var json = JsonConvert.SerializeObject(widgetDtos);
                var response = await httpClient.PostAsync(resturi, new StringContent(json));
            }
            catch (Exception ex)
            {
                _mitaroLogger.Error(ex.Message, ex);
            }
        }
        public async Task DeleteWidgetFromDashboard(string widgetId)
        {
            IOneHttpClient httpClient = DependencyServiceManager.DependencyService.Get<IOneHttpClient>();
            httpClient.CreateClientWidgetRestful(cookies, BASE_ADDRESS, _token);
            if (httpClient == null)
                throw new ArgumentNullException("httpClient", "Client should not be null");
            // The id is inserted into the path without escaping.
            string restUrl = $"{BASE_ADDRESS}/dashboard/widgets/{widgetId}";
            var resturi = new Uri(restUrl);
            try
            {
                var response = await httpClient.DeleteAsync(resturi);
            }
            catch (Exception ex)
            {
                _mitaroLogger.Error(ex.Message, ex);
            }
        }

        /// <summary>
        /// Saves a widget icon under DisplayedWidgetIcon in the public or private documents folder.
        /// It returns early if that file already exists.
        /// </summary>
        public async Task downloadImage(WidgetDto widget, bool inPublicFolder, int downsizeRate)
        {
            if (inPublicFolder)
            {
                if (CommonUtils.FileExists(System.IO.Path.Combine(CommonUtils.getPublicDocumentsPath(), widget.DisplayedWidgetIcon)))
                {
                    return;
                }
            }
            else
            {
                if (CommonUtils.FileExists(System.IO.Path.Combine(CommonUtils.getDocumentsPath(), widget.DisplayedWidgetIcon)))
                {
                    return;
                }
            }

            HttpResponseMessage response;
            string imageRestUrl = widget.icon;
            if (downsizeRate > 0)
            {
                imageRestUrl = imageRestUrl + "?width=" + downsizeRate + "&height=" + downsizeRate + "&crop=true";
            }

            var cookie = "iPlanetDirectoryPro=" + _token;


            IOneHttpClient httpClient = DependencyServiceManager.DependencyService.Get<IOneHttpClient>();

            // The chat-style configuration is given the full image URL and the token. The request
            // then also sends the token as a cookie header of its own.
            httpClient.CreateClientChatRestful(imageRestUrl, _token);

            var request = new HttpRequestMessage(HttpMethod.Get, imageRestUrl);
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue(HEADERPARAM_CONTENT_TYPE_JPG));
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue(HEADERPARAM_CONTENT_TYPE_PNG));
            request.Headers.Add("Cookie", cookie);
            // Set after the client is configured, so image requests use one minute instead of any
            // default from the configuration.
            httpClient.Timeout = TimeSpan.FromMinutes(1);
            try
            {
                response = await httpClient.SendAsync(request);
                // Only 200 OK is saved. Any other status, including other 2xx codes, logs a
                // warning and writes nothing.
                if (response.StatusCode != HttpStatusCode.OK)
                {
                    _mitaroLogger.Warning("Error WidgetRestful downloadImage() " + widget.icon + " StatusCode = " + response.StatusCode.ToString());
                    return;
                }
                var contentFile = await response.Content.ReadAsByteArrayAsync();
                // It is saved under the same name checked at the top, so the next call for this
                // widget returns early.
                CommonUtils.saveByteArray(contentFile, widget.DisplayedWidgetIcon, inPublicFolder);
            }
            catch (Exception ex)
            {
                _mitaroLogger.Error(ex.Message, ex);
            }
        }

        /// <summary>
        /// Returns the news list, or null when the status is not successful. Exceptions from the
        /// request are not caught here and reach the caller.
        /// </summary>
        public async Task<List<NewsDto>> GetAllNews()
        {
            IOneHttpClient httpClient = DependencyServiceManager.DependencyService.Get<IOneHttpClient>();

            httpClient.CreateClientWidgetRestful(cookies, URL_NEWS, _token);
            HttpResponseMessage response = await httpClient.GetAsync(new Uri(URL_NEWS));
            if (response != null)
            {
                if (response.IsSuccessStatusCode)
                {
                    string str = await response.Content.ReadAsStringAsync();
                    if (str != null)
                    {
                        return JsonConvert.DeserializeObject<List<NewsDto>>(str);
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Returns null on a non-success status. The id is appended to the path as is, and request
        /// exceptions propagate to the caller.
        /// </summary>
        public async Task<AllCommentsForNewsDto> GetAllCommentsForNewsRemote(string newsId)
        {
            IOneHttpClient httpClient = DependencyServiceManager.DependencyService.Get<IOneHttpClient>();
            httpClient.CreateClientWidgetRestful(cookies, URL_NEWS, _token);
            HttpResponseMessage response = await httpClient.GetAsync(new Uri(URL_NEWS + "/comments/all/" + newsId));

            if (response.IsSuccessStatusCode)
            {
                string str = await response.Content.ReadAsStringAsync();
                if (str != null)
                {
                    return JsonConvert.DeserializeObject<AllCommentsForNewsDto>(str);
                }
            }

            return null;
        }

        /// <summary>
        /// Same pattern as the comments lookup, but for the like data of one news item.
        /// </summary>
        public async Task<LikeDto> GetLikesForNews(string newsId)
        {
            IOneHttpClient httpClient = DependencyServiceManager.DependencyService.Get<IOneHttpClient>();
            httpClient.CreateClientWidgetRestful(cookies, URL_NEWS, _token);
            HttpResponseMessage response = await httpClient.GetAsync(new Uri(URL_NEWS + "/likes/" + newsId));

            if (response.IsSuccessStatusCode)
            {
                string str = await response.Content.ReadAsStringAsync();
                if (str != null)
                {
                    return JsonConvert.DeserializeObject<LikeDto>(str);
                }
            }

            return null;
        }

        public async Task DownloadImage(string imagePath, bool inPublicFolder, int width, int height)
        {
            if (inPublicFolder)
            {
                if (CommonUtils.FileExists(System.IO.Path.Combine(CommonUtils.getPublicDocumentsPath(), System.IO.Path.GetFileName(imagePath))))
                {
                    return;
                }
            }
            else
            {
                if (CommonUtils.FileExists(System.IO.Path.Combine(CommonUtils.getDocumentsPath(), System.IO.Path.GetFileName(imagePath))))
                {
                    return;
                }
            }

            HttpResponseMessage response;
            string imageRestUrl = imagePath;
            if (width > 0 && height > 0)
            {
                imageRestUrl = imageRestUrl + "?width=" + width + "&height=" + height + "&crop=false";
            }


            var cookie = "iPlanetDirectoryPro=" + _token;


            IOneHttpClient httpClient = DependencyServiceManager.DependencyService.Get<IOneHttpClient>();

            httpClient.CreateClientChatRestful(imageRestUrl, _token);

            var request = new HttpRequestMessage(HttpMethod.Get, imageRestUrl);
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue(HEADERPARAM_CONTENT_TYPE_JPG));
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue(HEADERPARAM_CONTENT_TYPE_PNG));
            request.Headers.Add("Cookie", cookie);
            httpClient.Timeout = TimeSpan.FromMinutes(1);
            try
            {
                response = await httpClient.SendAsync(request);
                if (response.StatusCode != HttpStatusCode.OK)
                {
                    // Unlike the widget icon download, a non-200 status here is logged as an error
                    // with a made-up exception carrying the status text.
                    var exception = new Exception(response.StatusCode.ToString());
                    _mitaroLogger.Error(response.StatusCode.ToString(), exception);

                    return;
                }
                var contentFile = await response.Content.ReadAsByteArrayAsync();
                CommonUtils.saveByteArray(contentFile, System.IO.Path.GetFileName(imagePath), inPublicFolder);
            }
            catch (Exception ex)
            {
                _mitaroLogger.Error(ex.Message, ex);
            }
        }

        /// <summary>
        /// The body is built by string concatenation, with single-quoted name and value. The
        /// response is ignored and exceptions propagate.
        /// </summary>
        public async Task SaveNewsLike(string newsId)
        {


            IOneHttpClient httpClient = DependencyServiceManager.DependencyService.Get<IOneHttpClient>();

            httpClient.CreateClientWidgetRestful(cookies, URL_NEWS, _token);
            await httpClient.PostAsync(new Uri(URL_NEWS + "/likes/" + newsId), new StringContent("{'newsId':'" + newsId + "'}"));

        }

        public async Task DeleteNewsLike(string newsId)
        {
            IOneHttpClient httpClient = DependencyServiceManager.DependencyService.Get<IOneHttpClient>();

            httpClient.CreateClientWidgetRestful(cookies, URL_NEWS, _token);
            // Removes the like through the same path used to save it, with the id unescaped.
            await httpClient.DeleteAsync(new Uri(URL_NEWS + "/likes/" + newsId));

        }

        /// <summary>
        /// Posts only the news id and comment text, then writes the server's commentId back into
        /// the caller's object. The status is not checked, so an error body reaches the
        /// deserializer as well.
        /// </summary>
        public async Task SaveNewsComment(NewsCommentDto newsComment)
        {

            IOneHttpClient httpClient = DependencyServiceManager.DependencyService.Get<IOneHttpClient>();

            httpClient.CreateClientWidgetRestful(cookies, URL_NEWS, _token);
            HttpResponseMessage response = await httpClient.PostAsync(new Uri(URL_NEWS + "/comments"), new StringContent(JsonConvert.SerializeObject(new { newsId = newsComment.NewsId, commentValue = newsComment.CommentValue })));

            var str = await response.Content.ReadAsStringAsync();
            if (str != null)
            {
                var responseString = JsonConvert.DeserializeObject<CommentResponseDto>(str);
                if (responseString != null)
                {
                    // The caller's object is changed in place. Callers that hold this DTO see the
                    // new id after the await.
                    newsComment.Id = responseString.commentId;
                }
            }


        }

        /// <summary>
        /// Fetches a project group's users, then downloads each user image through the chat service
        /// as a 200 px image into the private folder. Users are handled one at a time, and those
        /// without an image are skipped.
        /// </summary>
        public async Task<List<ProjectGroupUserDto>> GetProjectGroupUserDtos(string projectGroupId)
        {
            IOneHttpClient httpClient = DependencyServiceManager.DependencyService.Get<IOneHttpClient>();
            httpClient.CreateClientWidgetRestful(cookies, ServerManager.WIDGET_BASE_ADDRESS, _token);
            // The address comes straight from ServerManager rather than the BASE_ADDRESS property.
            // Both read the same setting.
            var response = await httpClient.GetAsync(new Uri(ServerManager.WIDGET_BASE_ADDRESS + "/projectgroupusers/" + projectGroupId));
            String resultJson = await response.Content.ReadAsStringAsync();
            var projectGroupUserDtos = await JsonParser.ParseProjectGroupUserDtosAsync(resultJson);

            var chatRestful = DependencyServiceManager.DependencyService.Get<IChatRestful>();

            foreach (var p in projectGroupUserDtos)
            {
                if (p.user != null && !string.IsNullOrEmpty(p.user.image))
                    await chatRestful.downloadImage(p.user.image, false, 200);
            }

            return projectGroupUserDtos;
        }
    }
}
