/*
 * Wraps the chat backend's REST calls. Each public method builds its own HTTP client, attaches the
 * session token from the authentication manager, sends one request to a URL supplied by
 * ServerManager, and turns the reply into DTOs through JsonParser or JsonConvert. Most failures
 * are caught and logged through the injected logger, and the method returns an empty or default
 * result. A German message goes into a shared error field that callers read with getErrorttext
 * after awaiting a call. Message and user fetches chain into downloadImage, which caches pictures
 * as files so repeat calls skip the network. The token is read in the constructor and re-read only
 * by GetBenutzerAsync, so other calls send whatever token was current then.
 */
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using Xamarin.Auth;
using Mitaro3Toolkit;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net;
using ModernHttpClient;
using System.IO;
using System.Threading.Tasks;
using System.Net.Http.Headers;
using FFImageLoading;
using FFImageLoading.Config;
using Mitaro3Toolkit.DependencyServiceManager;
using System.Security.Cryptography;

namespace One.Shared
{
    /// <summary>
    /// One instance holds the token and the last error text, and every method reads or writes these
    /// same two fields.
    /// </summary>
    public class ChatRestful : IChatRestful
    {
        private IMitaroLogger _mitaroLogger;
        /// <summary>
        /// Holds the user-facing text of the latest failure. Only GetNachrichtenAsync,
        /// GetBenutzerAsync, downloadImageVollbild and downloadFile clear it before they start. The
        /// other methods only write it on failure, so after them it may still hold a message from
        /// an earlier call.
        /// </summary>
        private string _errortext;
        private ILocalDataManager _localDataManager;
        private ISqliteHelper _sqliteHelper;
        /// <summary>
        /// Counts repeated attempts of the parameterless getUserinformation. It starts at zero and
        /// is capped at five, so one failing call makes at most six requests. A success resets it,
        /// but a final failure leaves it at five, so a later call gets no retry until some request
        /// succeeds.
        /// </summary>
        private int retryCounter = 0;

        private const string HEADERPARAM_USERNAME = "X-OpenAM-Username";
        private const string HEADERPARAM_PASSWORD = "X-OpenAM-Password";
        /// <summary>
        /// Media types used in Accept headers: JSON for the user, custom-field and invite calls,
        /// JPEG and PNG for image and file downloads.
        /// </summary>
        private const string HEADERPARAM_CONTENT_TYPE_JSON = "application/json";
        private const string HEADERPARAM_CONTENT_TYPE_JPG = "image/jpeg";
        private const string HEADERPARAM_CONTENT_TYPE_PNG = "image/png";
        private const string HEADERPARAM_CONTENT_TYPE_GIF = "image/gif";

        /// <summary>
        /// Session token. Depending on the method it is sent as a hand-built Cookie header or as a
        /// default request header.
        /// </summary>
        private String _token;
        /// <summary>
        /// Assigned only by createHandler.
        /// </summary>
        HttpClientHandler handler;
        /// <summary>
        /// Built once, from BASE_ADDRESS, when the class is first used, so it keeps that address
        /// even if ServerManager later reports another one.
        /// </summary>
        static Uri URI = new Uri(BASE_ADDRESS);
        private IAuthenticationManager _authenticationManager;

        /// <summary>
        /// These properties read ServerManager on every access instead of caching, so each request
        /// uses the address that is current at call time.
        /// </summary>
        static string BASE_ADDRESS
        {
            get
            {
                return ServerManager.CHAT_BASE_ADDRESS;
            }
        }

        static string URL_CURRENTUSER
		{
            get
            {
                return ServerManager.URL_CURRENTUSER;
            }
        }

        static string URL_FILEUPLOAD
        {
            get
            {
                return ServerManager.URL_FILEUPLOAD;
            }
        }
        static string URL_USERS
        {
            get
            {
                return ServerManager.URL_USERS;
            }
        }
        static string URL_CUSTOMFIELDS
        {
            get
            {
                return ServerManager.URL_CUSTOMFIELDS;
            }
        }
        static string URL_PING
        {
            get
            {
                return ServerManager.URL_PING;
            }
        }
        static string URL_PUSHNOTIFICATION_TOKEN_REGISTER
        {
            get
            {
                return ServerManager.URL_PUSHNOTIFICATION_TOKEN_REGISTER;
            }
        }

        static string URL_NOTIFICATION_DELETE
        {
            get
            {
                return ServerManager.URL_NOTIFICATION_DELETE;
            }
        }

        static string URL_INVITE
        {
            get
            {
                return ServerManager.URL_INVITE;
            }
        }

        static string APPID
        {
            get
            {
                return ServerManager.APPID;
            }
        }

        static string CAREPLAN_SERVER
        {
            get
            {
                return ServerManager.CAREPLAN_SERVER;
            }
        }

        static string DATENBANK_SERVER
        {
            get
            {
                return ServerManager.DATENBANK_SERVER;
            }
        }

        /// <summary>
        /// Returns the text of the most recent failure. It is empty after a method clears it, and
        /// null before any method has written it. It only describes a call if read right after
        /// awaiting that call.
        /// </summary>
        public String getErrorttext()
        {
            return _errortext;
        }

        /// <summary>
        /// Resolves the sqlite helper and logger from the dependency service, so both must be
        /// registered before construction. The local data manager is built on the logger, and init
        /// runs last because it needs the authentication manager assigned just above.
        /// </summary>
        public ChatRestful()
        {
            _sqliteHelper = DependencyServiceManager.DependencyService.Get<ISqliteHelper>();
            _mitaroLogger = DependencyServiceManager.DependencyService.Get<IMitaroLogger>();
            _localDataManager = new SqliteLocalDataManager(_mitaroLogger);
            _authenticationManager = AuthenticationManager.Instance;
            // This is a static assignment, so it changes the dependency service seen by every user
            // of CommonUtils, not just this instance.
            CommonUtils.DependencyService = DependencyServiceManager.DependencyService;
            init();
        }

        /// <summary>
        /// When a token exists, it configures the FFImageLoading ImageService singleton with an
        /// HttpClient built on a token-carrying handler. Images the library loads are then
        /// requested through that client. With no token, the image service is left untouched here.
        /// </summary>
        private void init()
        {
            _token = _authenticationManager.Token;

            if (_token != null)
            {
                ImageLoadingClientHandler handler = new ImageLoadingClientHandler(_token);
                HttpClient httpClient = new HttpClient(handler);

                ImageService.Instance.Initialize(
                             new Configuration
                             {
                                 HttpClient = httpClient
                             }
                         );
            }
        }
        /// <summary>
        /// Creates the native message handler into the handler field. On failure it logs the
        /// exception and sets the connection error text.
        /// </summary>
        private void createHandler()
        {
            try
            {
                handler = new NativeMessageHandler();
            }
            catch (Exception e)
            {
                _mitaroLogger.Error(e.Message, e);
                _errortext = "Fehler beim Verbindungsaufbau";
                handler.Dispose();
            }
        }

        /// <summary>
        /// Fetches the messages of one chat and pre-downloads the pictures they reference into the
        /// public documents folder, resized to 200 pixels. Download failures are handled inside
        /// downloadImage, so the parsed list is still returned. A failed request or parse leaves
        /// the list empty and sets the error text.
        /// </summary>
        public async Task<List<MessageDto>> GetNachrichtenAsync(long chatId)
        {
            _errortext = "";

            List<MessageDto> messageDtos = new List<MessageDto>();

            IOneHttpClient ohc = DependencyServiceManager.DependencyService.Get<IOneHttpClient>();
            // The client is configured with the base address and the token. The request below
            // passes a complete absolute URL.
            ohc.CreateClientChatRestful (BASE_ADDRESS, _token);

            if (ohc == null) {
                return messageDtos;
            }
                
            // For chatId 42 this is BASE_ADDRESS followed by "/chat/42/messages".
            Uri endpoint = new Uri(string.Format("{0}/chat/{1}/messages", BASE_ADDRESS, chatId));

            // Declared outside the loop, so a FILE message whose src is empty or not an image
            // keeps the path set by an earlier message. The existence checks then usually find
            // that file already stored.
            string imagePath = "";

            try
            {
                HttpResponseMessage response = await ohc.GetAsync(endpoint);
                
                messageDtos = await JsonParser.ParseMessageDtosAsync(await response.Content.ReadAsStringAsync());

                foreach (MessageDto messageDto in messageDtos)
                {
                    // FILE messages contribute their src only when CommonUtils recognises it as an
                    // image file. Every other type contributes its image field, which may be empty
                    // and is then skipped.
                    if (messageDto.type == TypeEnm.FILE.Name)
                    {
                        if (!string.IsNullOrEmpty(messageDto.src))
                        {
                            if (CommonUtils.isImageFile(messageDto.src))
                            {
                                imagePath = messageDto.src;
                            }
                        }
                    }
                    else
                    {
                        imagePath = messageDto.image;
                    }
                    // Skips the call when the file name already exists in the private documents
                    // folder. downloadImage repeats the check against the public folder, so a
                    // picture is fetched only when it is missing from both.
                    if ((!string.IsNullOrEmpty(imagePath)) && (!CommonUtils.FileExists(Path.Combine(CommonUtils.getDocumentsPath(), Path.GetFileName(imagePath)))))
                    {
                        await downloadImage(imagePath, true, 200);
                    }
                }
            }
            catch (Exception exc)
            {
                _errortext = "Beim Abrufen der Nachrichten ist ein Fehler aufgetreten";
                _mitaroLogger.Error(exc.Message, exc);
            }

            return messageDtos;
        }

        /// <summary>
        /// Re-reads the token from the authentication manager before fetching the current user, so
        /// this call is how an existing instance picks up a new login. The user's picture is cached
        /// in the private documents folder at 200 pixels. On failure it returns an empty UserDto
        /// rather than null.
        /// </summary>
        public async Task<UserDto> GetBenutzerAsync()
        {
            _token = _authenticationManager.Token;
            _errortext = "";

            UserDto userDto = new UserDto();

            IOneHttpClient ohc = DependencyServiceManager.DependencyService.Get<IOneHttpClient>();
            ohc.CreateClientChatRestful(URL_CURRENTUSER, _token);

            if (ohc == null)
            {
                return userDto;
            }

            // The request goes to the same URL the client was created with.
            Uri endpoint = new Uri(URL_CURRENTUSER);
            try
            {
                userDto = await JsonParser.ParseUserDtoAsync(await ohc.GetStringAsync(endpoint));
                if (!string.IsNullOrEmpty(userDto.image))
                {
                    await downloadImage(userDto.image, false, 200);
                }
            }
            catch (Exception exc)
            {
                _errortext = "Beim Abrufen des Benutzers ist ein Fehler aufgetreten";
                _mitaroLogger.Error(exc.Message, exc);
            }

            return userDto;
        }

        /// <summary>
        /// Downloads an image once and stores it under its bare file name in the public or private
        /// documents folder. An existing file of that name ends the call, so two URLs ending in the
        /// same file name share one cache entry. A non-OK status is logged without touching the
        /// error text. Only exceptions set it.
        /// </summary>
        public async Task downloadImage(string imagePath, bool inPublicFolder, int downsizeRate)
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
            HttpResponseMessage response;
            string endpoint = imagePath;
            // A positive rate asks the server for a square crop. For 200 the URL gets
            // "?width=200&height=200&crop=true". Zero or a negative value fetches the original
            // size.
            if (downsizeRate > 0)
            {
                endpoint = endpoint + "?width=" + downsizeRate + "&height=" + downsizeRate + "&crop=true";
            }
            // The token is also handed to CreateClientChatRestful, and here it is added again as a
            // raw Cookie header on the request itself.
            var cookie = "iPlanetDirectoryPro=" + _token;

            IOneHttpClient ohc = DependencyServiceManager.DependencyService.Get<IOneHttpClient>();
            ohc.CreateClientChatRestful(endpoint, _token);
            // The request URL carries the resize query, but the saved name comes from the original
            // imagePath. The cached file therefore has no size in its name.
            HttpRequestMessage requestMessage = new HttpRequestMessage(HttpMethod.Get, endpoint);
            requestMessage.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue(HEADERPARAM_CONTENT_TYPE_JPG));
            requestMessage.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue(HEADERPARAM_CONTENT_TYPE_PNG));
            requestMessage.Headers.Add("Cookie", cookie);
            // Set after the client is created and before the send. It allows one minute for the
            // whole image transfer.
            ohc.Timeout = TimeSpan.FromMinutes(1);

            try
            {
                response = await ohc.SendAsync(requestMessage);

                // Only 200 counts as success. Other 2xx codes such as 204 are also treated as
                // failures, and nothing is saved.
                if (response.StatusCode != HttpStatusCode.OK)
                {
                    Exception exc = new Exception(response.StatusCode.ToString());
                    _mitaroLogger.Error(response.StatusCode.ToString(), exc);
                    return;
                }

                CommonUtils.saveByteArray(await response.Content.ReadAsByteArrayAsync(), Path.GetFileName(imagePath), inPublicFolder);
            }
            catch (Exception exc)
            {
                _errortext = "Beim Abrufen der Bilder ist ein Fehler aufgetreten";
                _mitaroLogger.Error(exc.Message, exc);
            }
        }
        /// <summary>
        /// Compresses the file through CommonUtils and posts it as a multipart part named "upfile"
        /// under its original file name. It returns the Id from the server's JSON reply, or null
        /// for an empty path or a non-success status. Nothing is caught here, so compression and
        /// network exceptions reach the caller.
        /// </summary>
        public async Task<string> uploadFile(string filePath)
        {
            if (string.IsNullOrEmpty(filePath))
            {
                return null;
            }

            ByteArrayContent content = new ByteArrayContent(CommonUtils.compressImage(filePath));
            content.Headers.ContentType = MediaTypeHeaderValue.Parse("application/octet-stream");
            content.Headers.ContentDisposition = new ContentDispositionHeaderValue("form-data")
            {
                Name = "upfile",
                FileName = Path.GetFileName(filePath)
            };
            // "1" is the boundary string that separates the parts in the multipart body.
            var multipartContent = new MultipartFormDataContent("1");
            multipartContent.Add(content);

            HttpClient httpClient = new HttpClient();
            // Here the token goes as a plain default header, not a cookie. The @ in front of
            // _token only marks a verbatim identifier and does not change the value.
            httpClient.DefaultRequestHeaders.Add("iplanetDirectoryPro", @_token);
            var responseMessage = await httpClient.PostAsync(URL_FILEUPLOAD, multipartContent);
            if (responseMessage.IsSuccessStatusCode)
            {
                FileUploadResponseDto fileUploadResponseDto = JsonConvert.DeserializeObject<FileUploadResponseDto>(await responseMessage.Content.ReadAsStringAsync());
                return fileUploadResponseDto.Id;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Loads the full user list. If a request fails with exactly the message "Bad record MAC",
        /// the method calls itself again while retryCounter allows it. Any other failure, or
        /// running out of retries, sets the error text and returns an empty list.
        /// </summary>
        public async Task<List<UserinfoDto>> getUserinformation()
        {

            var httpClient = new HttpClient();
            // The request below passes an absolute Uri, which HttpClient uses as is, so this base
            // address plays no part in it.
            httpClient.BaseAddress = new Uri(URL_USERS);
            httpClient.Timeout = TimeSpan.FromMinutes(1);
            httpClient.DefaultRequestHeaders.Add("iplanetDirectoryPro", @_token);
            httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue(HEADERPARAM_CONTENT_TYPE_JSON));
            try
            {
                var str = await httpClient.GetStringAsync(new Uri(URL_USERS));
                // Reset on success so a later failure gets the full five retries again.
                retryCounter = 0;
                return await JsonParser.ParseUserinfoDtosAsync(str);
            }
            catch (Exception e)
            {
                // Sometimes it happens that on the first login 'Bad record MAC' appeares in the response from the server. Don't know the reason yet.
                // However, the server is ok and usually the second attempt to request the user information works.
                if (e.Message == "Bad record MAC" && retryCounter < 5) {
						retryCounter++;
						return await getUserinformation();
				} else {
					_errortext = "Beim Abrufen der Benutzer ist ein Fehler aufgetreten";
					_mitaroLogger.Error(e.Message, e);
				}
			}
            return new List<UserinfoDto>();
        }

        /// <summary>
        /// Follows the same pattern as the user list but without retries. It returns the parsed
        /// list on success, and an empty list plus the error text on any failure.
        /// </summary>
        public async Task<List<CustomFieldDto>> getCustomFields()
        {
            var httpClient = new HttpClient();
            httpClient.BaseAddress = new Uri(URL_CUSTOMFIELDS);
            httpClient.Timeout = TimeSpan.FromMinutes(1);
            httpClient.DefaultRequestHeaders.Add("iplanetDirectoryPro", @_token);
            httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue(HEADERPARAM_CONTENT_TYPE_JSON));
            try
            {
                var str = await httpClient.GetStringAsync(new Uri(URL_CUSTOMFIELDS));
                return await JsonParser.ParseCustomFieldDtosAsync(str);
            }
            catch (Exception e)
            {
                _errortext = "Beim Abrufen der CustomFields ist ein Fehler aufgetreten";
                _mitaroLogger.Error(e.Message, e);
            }
            return new List<CustomFieldDto>();
        }

        /// <summary>
        /// Loads one user by id, appended as a path segment: for "abc" the URL is URL_USERS +
        /// "/abc". The id is not escaped, so it must already be valid inside a URL. On failure it
        /// returns an empty UserinfoDto.
        /// </summary>
        public async Task<UserinfoDto> getUserinformation(string userId)
        {

            var httpClient = new HttpClient();
            httpClient.BaseAddress = new Uri(URL_USERS + "/" + userId);
            httpClient.Timeout = TimeSpan.FromMinutes(1);
            httpClient.DefaultRequestHeaders.Add("iplanetDirectoryPro", @_token);
            httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue(HEADERPARAM_CONTENT_TYPE_JSON));
            try
            {
                var str = await httpClient.GetStringAsync(new Uri(URL_USERS + "/" + userId));
                return await JsonParser.ParseUserinfoDtoAsync(str);
            }
            catch (Exception e)
            {
                _errortext = "Beim Abrufen der Benutzer ist ein Fehler aufgetreten";
                _mitaroLogger.Error(e.Message, e);
            }
            return new UserinfoDto();
        }

        /// <summary>
        /// Sends the same request as the single-user overload, but JsonParser turns the reply into
        /// a key/value dictionary instead of a DTO. On failure it returns an empty dictionary.
        /// </summary>
        public async Task<Dictionary<string,object>> getUserinformationDict(string userId)
        {
            var httpClient = new HttpClient();
            httpClient.BaseAddress = new Uri(URL_USERS + "/" + userId);
            httpClient.Timeout = TimeSpan.FromMinutes(1);
            httpClient.DefaultRequestHeaders.Add("iplanetDirectoryPro", @_token);
            httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue(HEADERPARAM_CONTENT_TYPE_JSON));
            try
            {
                var str = await httpClient.GetStringAsync(new Uri(URL_USERS + "/" + userId));
                return await JsonParser.ParseUserinfoDictAsync(str);
            }
            catch (Exception e)
            {
                _errortext = "Beim Abrufen der Benutzer ist ein Fehler aufgetreten";
                _mitaroLogger.Error(e.Message, e);
            }
            return new Dictionary<string, object>();
        }

        /// <summary>
        /// Posts the given JSON to the user's URL and returns the raw reply text, or null for empty
        /// input or a non-success status. StringContent built from a plain string is sent as
        /// text/plain. Exceptions are not caught here.
        /// </summary>
        public async Task<string> updateUserinformation(string json, string userId)
        {
            if (string.IsNullOrEmpty(json))
            {
                return null;
            }

            HttpClient httpClient = new HttpClient();
            httpClient.DefaultRequestHeaders.Add("iplanetDirectoryPro", @_token);
            httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue(HEADERPARAM_CONTENT_TYPE_JSON));

            var responseMessage = await httpClient.PostAsync(new Uri(URL_USERS + "/" + userId), new StringContent(json));
            if (responseMessage.IsSuccessStatusCode)
            {
                return await responseMessage.Content.ReadAsStringAsync();
            }
            else
            {
                return null;
            }
        }


        /// <summary>
        /// Full-size counterpart of downloadImage. It adds no resize query and saves the file with
        /// a "voll_" prefix, so a URL ending in pic.jpg is stored as voll_pic.jpg. This lets the
        /// thumbnail and the full image of one URL sit side by side in the same folder.
        /// </summary>
        public async Task downloadImageVollbild(string imagePath, bool inPublicFolder)
        {
            if (inPublicFolder)
            {
                if (CommonUtils.FileExists(Path.Combine(CommonUtils.getPublicDocumentsPath(), "voll_" + Path.GetFileName(imagePath))))
                {
                    return;
                }
            }
            else
            {
                if (CommonUtils.FileExists(Path.Combine(CommonUtils.getDocumentsPath(), "voll_" + Path.GetFileName(imagePath))))
                {
                    return;
                }
            }
            HttpResponseMessage response;
            string endpoint = imagePath;

            var cookie = "iPlanetDirectoryPro=" + _token;

            IOneHttpClient ohc = DependencyServiceManager.DependencyService.Get<IOneHttpClient>();
            ohc.CreateClientChatRestful(endpoint, _token);
            // Cleared only after the cache check, so a call that finds the file already stored
            // leaves the previous error text in place.
            _errortext = "";

            HttpRequestMessage requestMessage = new HttpRequestMessage(HttpMethod.Get, endpoint);
            requestMessage.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue(HEADERPARAM_CONTENT_TYPE_JPG));
            requestMessage.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue(HEADERPARAM_CONTENT_TYPE_PNG));
            requestMessage.Headers.Add("Cookie", cookie);
            ohc.Timeout = TimeSpan.FromMinutes(1);

            try
            {
                response = await ohc.SendAsync(requestMessage);

                if (response.StatusCode != HttpStatusCode.OK)
                {
                    Exception exc = new Exception(response.StatusCode.ToString());
                    _mitaroLogger.Error(response.StatusCode.ToString(), exc);
                    return;
                }

                CommonUtils.saveByteArray(await response.Content.ReadAsByteArrayAsync(), "voll_" + Path.GetFileName(imagePath), inPublicFolder);
            }
            catch (Exception exc)
            {
                _errortext = "Beim Download des Bildes ist ein Fehler aufgetreten";
                _mitaroLogger.Error(exc.Message, exc);
            }
        }

        /// <summary>
        /// Downloads any file URL into the public documents folder under its file name. There is no
        /// existence check, so every call fetches again. The Uri constructor runs before any try
        /// block, so a malformed URL throws straight to the caller.
        /// </summary>
        public async Task downloadFile(string filePath)
        {
            HttpResponseMessage response;
            var endpoint = filePath;

            var cookie = "iPlanetDirectoryPro=" + _token;

            var uri = new Uri(endpoint);
            _errortext = "";
            // With UseCookies off, the handler does not manage cookies itself, and the hand-built
            // Cookie header below is the one that goes out.
            HttpClientHandler httpClientHandler = new HttpClientHandler()
            {
                UseCookies = false
            };
            HttpClient httpClient;
            try
            {
                httpClient = new HttpClient(httpClientHandler);
            }
            catch (Exception e)
            {
                _mitaroLogger.Error(e.Message, e);
                _errortext = "Fehler beim Verbindungsaufbau";
                return;
            }
            HttpRequestMessage requestMessage = new HttpRequestMessage(HttpMethod.Get, endpoint);
            requestMessage.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue(HEADERPARAM_CONTENT_TYPE_JPG));
            requestMessage.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue(HEADERPARAM_CONTENT_TYPE_PNG));
            requestMessage.Headers.Add("Cookie", cookie);
            // BaseAddress is set to the same URL as the request, so both point at the file.
            httpClient.BaseAddress = uri;
            httpClient.Timeout = TimeSpan.FromMinutes(1);

            try
            {
                response = await httpClient.SendAsync(requestMessage);

                // As in the image downloads, only status 200 leads to a save. Here a failed status
                // also sets the error text.
                if (response.StatusCode != HttpStatusCode.OK)
                {
                    _errortext = "Beim Abrufen der Datei ist ein Fehler aufgetreten";
                    Exception exc = new Exception(response.StatusCode.ToString());
                    _mitaroLogger.Error(response.StatusCode.ToString(), exc);
                    return;
                }

                CommonUtils.saveByteArray(await response.Content.ReadAsByteArrayAsync(), Path.GetFileName(filePath), true);
            }
            catch (Exception ex)
            {
                _errortext = "Beim Abrufen der Datei ist ein Fehler aufgetreten";
                _mitaroLogger.Error(ex.Message, ex);
            }
        }
        /// <summary>
        /// Posts an empty body to the ping URL when CommonUtils reports an internet connection. The
        /// reply's status is not checked. Only exceptions are logged, and they store the user-fetch
        /// error text.
        /// </summary>
        public async Task ping()
        {
            if (!CommonUtils.isInternetAvailable())
            {
                return;
            }

            var httpClient = new HttpClient();
            httpClient.BaseAddress = new Uri(URL_PING);
            httpClient.Timeout = TimeSpan.FromMinutes(1);
            httpClient.DefaultRequestHeaders.Add("iplanetDirectoryPro", @_token);
            try
            {
                await httpClient.PostAsync(new Uri(URL_PING), null);
            }
            catch (Exception e)
            {
                _errortext = "Beim Abrufen der Benutzer ist ein Fehler aufgetreten";
                _mitaroLogger.Error(e.Message, e);
            }
        }

        /// <summary>
        /// Registers the device's push token with the server through a PUT that also carries the
        /// open id and APPID. The type is "android" or "apple" by platform; on any other platform
        /// it keeps the DTO's default. The method returns true only for status 200. It returns
        /// false when offline, on another status (logged, error text untouched) or on an exception.
        /// </summary>
        public async Task<bool> RegisterTokenForPushNotification(string pushNotificationToken, string openId)
        {
            if (!CommonUtils.isInternetAvailable())
            {
                return false;
            }

            PushNotificationRegisterTokenDto pushNotificationRegisterTokenDto = new PushNotificationRegisterTokenDto();
            pushNotificationRegisterTokenDto.deviceId = pushNotificationToken;
            pushNotificationRegisterTokenDto.openId = openId;
            pushNotificationRegisterTokenDto.appId = APPID;
            // RuntimePlatform is compared against the exact strings "Android" and "iOS", so the
            // spelling must match.
            if (Xamarin.Forms.Device.RuntimePlatform == "Android")
            {
                pushNotificationRegisterTokenDto.type = "android";
            }
            else if (Xamarin.Forms.Device.RuntimePlatform == "iOS")
            {
                pushNotificationRegisterTokenDto.type = "apple";
            }
            string json = JsonConvert.SerializeObject(pushNotificationRegisterTokenDto);

            var httpClient = new HttpClient();
            httpClient.BaseAddress = new Uri(URL_PUSHNOTIFICATION_TOKEN_REGISTER);
            httpClient.Timeout = TimeSpan.FromMinutes(1);
            httpClient.DefaultRequestHeaders.Add("iplanetDirectoryPro", @_token);

            try
            {
                HttpResponseMessage responseMessage =
                        await httpClient.PutAsync(new Uri(URL_PUSHNOTIFICATION_TOKEN_REGISTER), new StringContent(json));
                if (responseMessage.StatusCode != HttpStatusCode.OK)
                {
                    _mitaroLogger.Error("Error RegisterTokenForPushNotification  StatusCode=" + responseMessage.StatusCode.ToString(), null);
                    return false;
                }
                else
                {
                    return true;
                }
            }
            catch (Exception e)
            {
                _errortext = "Beim Senden des PushNotification Tokens ist ein Fehler aufgetreten";
                _mitaroLogger.Error(e.Message, e);
                return false;
            }
        }
        /// <summary>
        /// Deletes one notification and returns true only on status 200. The id is appended to
        /// URL_NOTIFICATION_DELETE with no separator, so that URL must already end with one: ".../"
        /// plus "17" gives ".../17".
        /// </summary>
        public async Task<bool> DeleteNotification(string notificationId)
        {
            if (!CommonUtils.isInternetAvailable())
            {
                return false;
            }

            var httpClient = new HttpClient();
            httpClient.BaseAddress = new Uri(URL_NOTIFICATION_DELETE + notificationId);
            httpClient.Timeout = TimeSpan.FromMinutes(1);
            httpClient.DefaultRequestHeaders.Add("iplanetDirectoryPro", @_token);

            try
            {
                HttpResponseMessage responseMessage =
                        await httpClient.DeleteAsync(URL_NOTIFICATION_DELETE + notificationId);
                if (responseMessage.StatusCode != HttpStatusCode.OK)
                {
                    _mitaroLogger.Error("Error DeleteNotification  StatusCode=" + responseMessage.StatusCode.ToString(), null);
                    return false;
                }
                else
                {
                    return true;
                }
            }
            catch (Exception e)
            {
                _errortext = "Beim Löschen der NotificationId ist ein Fehler aufgetreten";
                _mitaroLogger.Error(e.Message, e);
                return false;
            }
        }
        /// <summary>
        /// Uses the same URL with the literal segment "all" in place of an id. Otherwise it behaves
        /// like DeleteNotification, including the text written to the log on a bad status.
        /// </summary>
        public async Task<bool> DeleteAllNotifications()
        {
            if (!CommonUtils.isInternetAvailable())
            {
                return false;
            }

            var httpClient = new HttpClient();
            httpClient.BaseAddress = new Uri(URL_NOTIFICATION_DELETE + "all");
            httpClient.Timeout = TimeSpan.FromMinutes(1);
            httpClient.DefaultRequestHeaders.Add("iplanetDirectoryPro", @_token);

            try
            {
                HttpResponseMessage responseMessage =
                        await httpClient.DeleteAsync(URL_NOTIFICATION_DELETE + "all");
                if (responseMessage.StatusCode != HttpStatusCode.OK)
                {
                    _mitaroLogger.Error("Error DeleteNotification  StatusCode=" + responseMessage.StatusCode.ToString(), null);
                    return false;
                }
                else
                {
                    return true;
                }
            }
            catch (Exception e)
            {
                _errortext = "Beim Löschen der Notifications ist ein Fehler aufgetreten";
                _mitaroLogger.Error(e.Message, e);
                return false;
            }
        }

        /// <summary>
        /// Posts the invite JSON and deserializes even a successful reply into ErrorMessageDto, so
        /// the caller reads the outcome from that object. Null means empty input or a non-success
        /// status. Exceptions are not caught.
        /// </summary>
        public async Task<ErrorMessageDto> InviteMailsToIntranet(string json)
        {
            if (string.IsNullOrEmpty(json))
            {
                return null;
            }

            HttpClient httpClient = new HttpClient();
            httpClient.DefaultRequestHeaders.Add("iplanetDirectoryPro", @_token);
            httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue(HEADERPARAM_CONTENT_TYPE_JSON));

            var responseMessage = await httpClient.PostAsync(new Uri(URL_INVITE), new StringContent(json));
            if (responseMessage.IsSuccessStatusCode)
            {
                return JsonConvert.DeserializeObject<ErrorMessageDto>(await responseMessage.Content.ReadAsStringAsync());
            }
            else
            {
                return null;
            }

        }

        /// <summary>
        /// Checks reachability with a GET that carries no token. Any 2xx status counts as
        /// available; an exception or any other status gives false. It reads ServerManager
        /// directly, which returns the same value as the CAREPLAN_SERVER property.
        /// </summary>
        public async Task<bool> IsCareplanServerAvailable()
        {
            HttpClient httpClient = new HttpClient();
            HttpResponseMessage responseMessage;
            try
            {
                responseMessage = await httpClient.GetAsync(new Uri(ServerManager.CAREPLAN_SERVER));
            }
            catch (Exception e)
            {
                _mitaroLogger.Error(e.Message, e);
                return false;
            }
            if (responseMessage != null && responseMessage.IsSuccessStatusCode)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Runs the same reachability check against the database server address, with the same true
        /// and false rules.
        /// </summary>
        public async Task<bool> IsDatenbankServerAvailable()
        {
            HttpClient httpClient = new HttpClient();
            HttpResponseMessage responseMessage;
            try
            {
                responseMessage = await httpClient.GetAsync(new Uri(ServerManager.DATENBANK_SERVER));
            }
            catch (Exception e)
            {
                _mitaroLogger.Error(e.Message, e);
                return false;
            }
            if (responseMessage != null && responseMessage.IsSuccessStatusCode)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

    }
}
