/*
 * Wraps the chat backend's REST endpoints: fetching messages, the current user, user profiles and
 * custom fields, downloading and uploading images and files, a keep-alive ping, push-token
 * registration, notification deletion, mail invitations and two server availability checks. Every
 * request except the two availability checks passes along the token held in _token, either as a
 * session cookie on image and file downloads or as a request header on the other calls. The
 * constructor takes that token from the authentication manager, and only GetBenutzerAsync
 * refreshes it later. Downloaded images are cached on disk under their file name, and the download
 * methods skip names already present. Most fetch methods catch their errors, log them and leave a
 * German message for getErrorttext, while uploadFile, updateUserinformation and
 * InviteMailsToIntranet let exceptions reach the caller.
 */
using Mitaro3Toolkit;
using ModernHttpClient;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http.Headers;
using System.Net.Http;
using System.Threading.Tasks;
using System.Net;
using Xamarin.Forms;

namespace One.Shared
{
    /// <summary>
    /// Interface um das Chat Backend ansteuern zu können
    /// </summary>
    public class ChatRestful : IChatRestful
    {
        private IMitaroLogger _mitaroLogger;
        /// <summary>
        /// Holds the last error message shown to the user, returned by getErrorttext. Only some
        /// methods clear it at their start, so after a call that does not clear it, a message from
        /// an earlier call can still be there.
        /// </summary>
        private string _errortext;
        private ILocalDataManager _localDataManager;
        private ISqliteHelper _sqliteHelper;
        /// <summary>
        /// Counts retries of getUserinformation after a "Bad record MAC" failure. It is shared
        /// across calls and reset only when a fetch succeeds.
        /// </summary>
        private int retryCounter;




        private const string HEADERPARAM_USERNAME = "X-OpenAM-Username";
        private const string HEADERPARAM_PASSWORD = "X-OpenAM-Password";
        private const string HEADERPARAM_CONTENT_TYPE_JSON = "application/json";
        private const string HEADERPARAM_CONTENT_TYPE_JPG = "image/jpeg";
        private const string HEADERPARAM_CONTENT_TYPE_PNG = "image/png";
        private const string HEADERPARAM_CONTENT_TYPE_GIF = "image/gif";

       
        /// <summary>
        /// Token used by every authenticated request in this class. It is read once in init and
        /// again in GetBenutzerAsync, so other methods use whatever value was stored last, not
        /// necessarily the authentication manager's current one.
        /// </summary>
        private string _token;
        /// <summary>
        /// These address properties are expression-bodied, so each access reads ServerManager again
        /// and a changed server address takes effect on the next request.
        /// </summary>
        private static string BASE_ADDRESS => ServerManager.CHAT_BASE_ADDRESS;
        private static string URL_CURRENTUSER => ServerManager.URL_CURRENTUSER;

        private static string URL_FILEUPLOAD => ServerManager.URL_FILEUPLOAD;
        private static string URL_USERS => ServerManager.URL_USERS;
        private static string URL_CUSTOMFIELDS => ServerManager.URL_CUSTOMFIELDS;
        private static string URL_PING => ServerManager.URL_PING;
        private static string URL_PUSHNOTIFICATION_TOKEN_REGISTER => ServerManager.URL_PUSHNOTIFICATION_TOKEN_REGISTER;
        private static string URL_NOTIFICATION_DELETE => ServerManager.URL_NOTIFICATION_DELETE;

        private static string URL_INVITE => ServerManager.URL_INVITE;



        private static string APPID => ServerManager.APPID;
        private static string CAREPLAN_SERVER => ServerManager.CAREPLAN_SERVER;
        private static string DATENBANK_SERVER => ServerManager.DATENBANK_SERVER;

        /// <summary>
        /// Assigned only by createHandler; none of the request methods below read it.
        /// </summary>
        private HttpClientHandler handler;

        private IAuthenticationManager _authenticationManager;

        /// <summary>
        /// Returns the message left by the most recent failing call, or an empty string if a
        /// clearing method ran last without error.
        /// </summary>
        public string getErrorttext()
        {
            return _errortext;
        }

        /// <summary>
        /// The dependencies must be resolved and _authenticationManager assigned before init runs,
        /// because init reads the token from it. CommonUtils receives the same service locator,
        /// since the download methods rely on its static file helpers.
        /// </summary>
        public ChatRestful()
        {
            _sqliteHelper = DependencyServiceManager.DependencyService.Get<ISqliteHelper>();
            _mitaroLogger = DependencyServiceManager.DependencyService.Get<IMitaroLogger>();
            _localDataManager = new SqliteLocalDataManager(_mitaroLogger);
            _authenticationManager = One.AuthenticationManager.Instance;
            CommonUtils.DependencyService = DependencyServiceManager.DependencyService;
            init();
        }

        /// <summary>
        /// Stores the current token and, only when one exists, initializes the FFImageLoading
        /// service with an HttpClient whose handler is built from that token. If no token exists at
        /// construction, the image service is left as it was.
        /// </summary>
        private void init()
        {
            _token = _authenticationManager.Token;
            if (_token != null)
            {
                var config = new FFImageLoading.Config.Configuration
                {
                    HttpClient = new System.Net.Http.HttpClient(new ImageLoadingClientHandler(_token)),
                };
                FFImageLoading.ImageService.Instance.Initialize(config);
            }
        }

        /// <summary>
        /// Builds a platform-native message handler into the shared field. If construction throws,
        /// the error is logged and the connection error text is set for getErrorttext.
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
        /// Ruft die Nachrichten eines Chats vom REST-Service ab
        /// </summary>
        /// <returns>Liste von Nachrichten</returns>
        public async Task<List<MessageDto>> GetNachrichtenAsync(long chatId)
        {

            // Cleared first so that after a successful call getErrorttext returns an empty string.
            _errortext = "";
            List<MessageDto> messageDtos = new List<MessageDto>();
            var _httpClient = DependencyServiceManager.DependencyService.Get<IOneHttpClient>();
            _httpClient.CreateClientChatRestful(BASE_ADDRESS, _token);
            if (_httpClient == null) return messageDtos;
            // For example, chatId 17 gives "<base>/chat/17/messages".
            string uriString = string.Format("{0}/chat/{1}/messages", BASE_ADDRESS, chatId);
            Uri uri = new Uri(uriString);

            string imagePath = "";

            try
            {
                var response = await _httpClient.GetAsync(uri);
                // The body is read without checking the status code, so an error response reaches
                // the JSON parser and any parse exception ends in the catch block below.
                var content = await response.Content.ReadAsStringAsync();

                // Replaces the empty list only when parsing succeeds. If parsing throws, the
                // caller receives an empty list and the error text.
                messageDtos = await JsonParser.ParseMessageDtosAsync(content);


                // After parsing, the images referenced by the messages are pre-fetched. Each
                // download awaits in turn, so the method returns only after all missing images
                // have been requested.
                foreach (MessageDto messageDto in messageDtos)
                {
                    // File messages contribute their src only when it points to an image file. All
                    // other message types use the image field, which may be empty.
                    if (messageDto.type == TypeEnm.FILE.Name)
                    {
                        if (!string.IsNullOrEmpty(messageDto.src) && CommonUtils.isImageFile(messageDto.src))
                        {
                            imagePath = messageDto.src;
                        }
                    }
                    else
                    {
                        imagePath = messageDto.image;
                    }
                    // Checks the private documents folder by file name, for example "abc.jpg"
                    // taken from ".../files/abc.jpg", and skips the download when a file with that
                    // name exists.
                    if (!string.IsNullOrEmpty(imagePath) && !CommonUtils.FileExists(Path.Combine(CommonUtils.getDocumentsPath(), Path.GetFileName(imagePath))))
                    {
                        // Requests a 200 by 200 cropped thumbnail and stores it in the public
                        // folder. downloadImage catches its own errors, so one failed image does
                        // not stop the loop.
                        await downloadImage(imagePath, true, 200);
                    }
                }

            }
            catch (Exception ex)
            {
                // A failure at any point, including the request itself, leaves whatever list was
                // already parsed and sets this message.
                _errortext = "Beim Abrufen der Nachrichten ist ein Fehler aufgetreten";
                _mitaroLogger.Error(ex.Message, ex);
            }
            return messageDtos;
        }

        public async Task<UserDto> GetBenutzerAsync()
        {
            // Refreshes the shared token before building the client, so this call and every later
            // call use the token the authentication manager currently holds.
            _token = _authenticationManager.Token;
            _errortext = "";
            UserDto userDto = new UserDto();
            var _httpClient = DependencyServiceManager.DependencyService.Get<IOneHttpClient>();
            _httpClient.CreateClientChatRestful(URL_CURRENTUSER, _token);
            if (_httpClient == null) return userDto;
            Uri uri = new Uri(URL_CURRENTUSER);
            try
            {
                var response = await _httpClient.GetStringAsync(uri);
                // GetStringAsync throws on a non-success status, so an error response goes
                // straight to the catch block and an empty UserDto is returned.
                userDto = await JsonParser.ParseUserDtoAsync(response);

                if (userDto.image != null && userDto.image != "")
                {
                    // The user's own picture is stored as a 200 pixel thumbnail in the private
                    // documents folder, not the public one.
                    await downloadImage(userDto.image, false, 200);
                }
            }
            catch (Exception e)
            {
                _errortext = "Beim Abrufen des Benutzers ist ein Fehler aufgetreten";
                _mitaroLogger.Error(e.Message, e);
            }
            return userDto;
        }

        /// <summary>
        /// Downloads an image once and saves it under its plain file name in the public or private
        /// folder. A downsizeRate above zero asks the server for a square cropped thumbnail; zero
        /// or less fetches the image unchanged.
        /// </summary>
        public async Task downloadImage(string imagePath, bool inPublicFolder, int downsizeRate)
        {
            // Image liegt bereits im Ordner -> brauchen nichts zu tun!
            if (inPublicFolder)
            {
                // The cache check uses only the file name, so two different URLs that end in the
                // same name share one cached file.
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
            string uriString = imagePath;
            if (downsizeRate > 0)
            {
                // With downsizeRate 200, ".../abc.jpg" becomes
                // ".../abc.jpg?width=200&height=200&crop=true".
                uriString = uriString + "?width=" + downsizeRate + "&height=" + downsizeRate + "&crop=true";
            }


            // The token travels as a session cookie built by hand on the request, not as a header
            // on the client.
            string cookie = "iPlanetDirectoryPro=" + _token;
            var _httpClient = DependencyServiceManager.DependencyService.Get<IOneHttpClient>();
            _httpClient.CreateClientChatRestful(uriString, _token);

            var request = new HttpRequestMessage(HttpMethod.Get, uriString);
            // Only JPEG and PNG are accepted, although a GIF constant exists above.
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue(HEADERPARAM_CONTENT_TYPE_JPG));
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue(HEADERPARAM_CONTENT_TYPE_PNG));
            request.Headers.Add("Cookie", cookie);


            // One minute per image, set on the injected client before sending.
            _httpClient.Timeout = TimeSpan.FromMinutes(1);

            try
            {
                response = await _httpClient.SendAsync(request);

                // Any status other than 200 is logged and the method returns without saving a file
                // or setting _errortext, so the caller sees no error text for this case.
                if (response.StatusCode != HttpStatusCode.OK)
                {
                    Exception e = new Exception(response.StatusCode.ToString());
                    _mitaroLogger.Error(response.StatusCode.ToString(), e);
                    return;
                }
                else
                {
                    var content = await response.Content.ReadAsByteArrayAsync();
                    // The bytes are saved under the file name from the original path, without the
                    // thumbnail query string, so the next cache check finds the file.
                    CommonUtils.saveByteArray(content, Path.GetFileName(imagePath), inPublicFolder);
                }
            }
            catch (Exception e)
            {
                // Only exceptions from sending or reading set the error text; a non-200 status
                // does not.
                _errortext = "Beim Abrufen der Bilder ist ein Fehler aufgetreten";
                _mitaroLogger.Error(e.Message, e);
            }
        }

        /// <summary>
        /// Compresses the image at filePath, posts it as a multipart form with the token header,
        /// and returns the id from the server's JSON response. It returns null for an empty path or
        /// a non-success status.
        /// </summary>
        public async Task<string> uploadFile(string filePath)
        {
           
            if (string.IsNullOrEmpty(filePath))
            {
               return null;
            }

            // The file is always passed through image compression, so this method expects an
            // image, not an arbitrary file.
            var compressedImage = CommonUtils.compressImage(filePath);
        
            ByteArrayContent content = new ByteArrayContent(compressedImage);


            content.Headers.ContentType = MediaTypeHeaderValue.Parse("application/octet-stream");


            content.Headers.ContentDisposition = new ContentDispositionHeaderValue("form-data");
            // The server reads the part named "upfile" and receives only the file name, not the
            // local path.
            content.Headers.ContentDisposition.Name = @"upfile";
            content.Headers.ContentDisposition.FileName = Path.GetFileName(filePath);

            string boundary = "1";
            MultipartFormDataContent form = new MultipartFormDataContent(boundary);
            form.Add(content);

            const string HEADERPARAM_IPLANETDIRECTORYPRO = "iplanetDirectoryPro";
            HttpClient httpClient = new HttpClient();
            httpClient.DefaultRequestHeaders.Add(HEADERPARAM_IPLANETDIRECTORYPRO, _token);

            HttpResponseMessage response;
            // There is no try block, so network exceptions and JSON errors propagate to the
            // caller.
            response = await httpClient.PostAsync(URL_FILEUPLOAD, form);
            
            if (response.IsSuccessStatusCode)
            {
                string responseString = await response.Content.ReadAsStringAsync();
                FileUploadResponseDto fileUploadResponseDto = JsonConvert.DeserializeObject<FileUploadResponseDto>(responseString);
                return fileUploadResponseDto.Id;
            }
            return null;
        }

        /// <summary>
        /// Fetches all users. When the exception message is exactly "Bad record MAC", it calls
        /// itself again, up to five times.
        /// </summary>
        public async Task<List<UserinfoDto>> getUserinformation()
        {
            HttpClient httpClient = new HttpClient();
            Uri uri = new Uri(URL_USERS);
            httpClient.BaseAddress = uri;
            httpClient.Timeout = TimeSpan.FromMinutes(1);
            const string HEADERPARAM_IPLANETDIRECTORYPRO = "iplanetDirectoryPro";
            httpClient.DefaultRequestHeaders.Add(HEADERPARAM_IPLANETDIRECTORYPRO, _token);
            httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue(HEADERPARAM_CONTENT_TYPE_JSON));
            try
            {
                var response = await httpClient.GetStringAsync(new Uri(URL_USERS));
                // Reset on success so that the next call again has its full five retries.
                retryCounter = 0;
                List<UserinfoDto> userDtos = await JsonParser.ParseUserinfoDtosAsync(response);
                return userDtos;
            }
            catch (Exception e)
            {
                // Traced from retryCounter 0: each failure adds 1 and retries, so one call makes
                // at most six attempts. The counter is not reset after the last failure, so later
                // calls start at 5 and do not retry until a fetch succeeds.
                if (e.Message == "Bad record MAC" && retryCounter < 5)
                {
                    retryCounter += 1;
                    return await getUserinformation();
                }
                else
                {
                    _errortext = "Beim Abrufen der Benutzer ist ein Fehler aufgetreten";
                    _mitaroLogger.Error(e.Message, e);
                }
                
            }
            // Reached only after a non-retried failure. An empty list therefore means either no
            // users or an error, and only getErrorttext tells them apart.
            return new List<UserinfoDto>();
        }

        /// <summary>
        /// Fetches the backend's custom field definitions and returns an empty list on any failure,
        /// including a non-success status, because GetStringAsync throws on those.
        /// </summary>
        public async Task<List<CustomFieldDto>> getCustomFields()
        {
            List<CustomFieldDto> customFieldDtos;
            HttpClient httpClient = new HttpClient();
            Uri uri = new Uri(URL_CUSTOMFIELDS);
            httpClient.BaseAddress = uri;
            httpClient.Timeout = TimeSpan.FromMinutes(1);
            const string HEADERPARAM_IPLANETDIRECTORYPRO = "iplanetDirectoryPro";
            httpClient.DefaultRequestHeaders.Add(HEADERPARAM_IPLANETDIRECTORYPRO, _token);
            httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue(HEADERPARAM_CONTENT_TYPE_JSON));
            try
            {
                var response = await httpClient.GetStringAsync(new Uri(URL_CUSTOMFIELDS));
                customFieldDtos = await JsonParser.ParseCustomFieldDtosAsync(response);
                return customFieldDtos;
            }
            catch (Exception e)
            {
                _errortext = "Beim Abrufen der CustomFields ist ein Fehler aufgetreten";
                _mitaroLogger.Error(e.Message, e);
            }
            return new List<CustomFieldDto>();
        }

        /// <summary>
        /// Fetches one user by appending "/" and userId to the users endpoint. On failure it
        /// returns an empty UserinfoDto rather than null.
        /// </summary>
        public async Task<UserinfoDto> getUserinformation(String userId)
        {
           
            HttpClient httpClient = new HttpClient();
            Uri uri = new Uri(URL_USERS + "/" + userId);
            httpClient.BaseAddress = uri;
            httpClient.Timeout = TimeSpan.FromMinutes(1);
            const string HEADERPARAM_IPLANETDIRECTORYPRO = "iplanetDirectoryPro";
            httpClient.DefaultRequestHeaders.Add(HEADERPARAM_IPLANETDIRECTORYPRO, _token);
            httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue(HEADERPARAM_CONTENT_TYPE_JSON));
            try
            {
                var response = await httpClient.GetStringAsync(new Uri(URL_USERS + "/" + userId));
                UserinfoDto userinfoDto = await JsonParser.ParseUserinfoDtoAsync(response);
                return userinfoDto;
            }
            catch (Exception e)
            {
                _errortext = "Beim Abrufen der Benutzer ist ein Fehler aufgetreten";
                _mitaroLogger.Error(e.Message, e);
            }
            return new UserinfoDto();
        }


        /// <summary>
        /// Same request as the single-user overload, but parsed into a loose key-value dictionary
        /// so fields without a DTO property are kept. On failure it returns an empty dictionary.
        /// </summary>
        public async Task<Dictionary<string, object>> getUserinformationDict(String userId)
        {

            HttpClient httpClient = new HttpClient();
            Uri uri = new Uri(URL_USERS + "/" + userId);
            httpClient.BaseAddress = uri;
            httpClient.Timeout = TimeSpan.FromMinutes(1);
            const string HEADERPARAM_IPLANETDIRECTORYPRO = "iplanetDirectoryPro";
            httpClient.DefaultRequestHeaders.Add(HEADERPARAM_IPLANETDIRECTORYPRO, _token);
            httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue(HEADERPARAM_CONTENT_TYPE_JSON));
            try
            {
                var response = await httpClient.GetStringAsync(new Uri(URL_USERS + "/" + userId));
                Dictionary<string, object> userinfo = await JsonParser.ParseUserinfoDictAsync(response);
                return userinfo;
            }
            catch (Exception e)
            {
                _errortext = "Beim Abrufen der Benutzer ist ein Fehler aufgetreten";
                _mitaroLogger.Error(e.Message, e);
            }
            return new Dictionary<string, object>();
        }

        /// <summary>
        /// Posts the given JSON to the user's endpoint and returns the raw response body on
        /// success. It returns null for empty input or a non-success status, and exceptions reach
        /// the caller.
        /// </summary>
        public async Task<String> updateUserinformation(string json, String userId)
        {
             
            if (string.IsNullOrEmpty(json))
            {
                return null;
            }
            HttpClient httpClient = new HttpClient();
            const string HEADERPARAM_IPLANETDIRECTORYPRO = "iplanetDirectoryPro";
            httpClient.DefaultRequestHeaders.Add(HEADERPARAM_IPLANETDIRECTORYPRO, _token);
            httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue(HEADERPARAM_CONTENT_TYPE_JSON));
            HttpResponseMessage response;
            response = await httpClient.PostAsync(new Uri(URL_USERS + "/" + userId), new StringContent(json));
            if (response.IsSuccessStatusCode)
            {
                string responseString = await response.Content.ReadAsStringAsync();
                return responseString;
            }
            return null;
        }

        /// <summary>
        /// Bild in voller Größe herunterladen und lokal speichern
        /// </summary>
        /// <param name="imagePath"></param>
        /// <returns></returns>
        public async Task downloadImageVollbild(string imagePath, bool inPublicFolder)
        {

            // Image liegt bereits im Ordner -> brauchen nichts zu tun!
            if (inPublicFolder)
            {
                // Full-size copies are saved with the "voll_" prefix, so they do not collide with
                // the thumbnail that downloadImage stores under the plain name from the same URL.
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
            // No size query is appended, so the server returns the image in its original size.
            string uriString = imagePath;


            string cookie = "iPlanetDirectoryPro=" + _token;

            var _httpClient = DependencyServiceManager.DependencyService.Get<IOneHttpClient>();
            _httpClient.CreateClientChatRestful(uriString, _token);

            // Cleared only after the cache check, so an early return for an existing file leaves
            // any previous error text in place.
            _errortext = "";

            var request = new HttpRequestMessage(HttpMethod.Get, uriString);
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue(HEADERPARAM_CONTENT_TYPE_JPG));
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue(HEADERPARAM_CONTENT_TYPE_PNG));
            request.Headers.Add("Cookie", cookie);
            _httpClient.Timeout = TimeSpan.FromMinutes(1);
      

            try
            {
                response = await _httpClient.SendAsync(request);
                // As in downloadImage, a non-200 status is only logged and does not set the error
                // text.
                if (response.StatusCode != HttpStatusCode.OK)
                {
                    Exception e = new Exception(response.StatusCode.ToString());
                    _mitaroLogger.Error(response.StatusCode.ToString(), e);
                    return;
                }
                else
                {
                    var content = await response.Content.ReadAsByteArrayAsync();
                    CommonUtils.saveByteArray(content, "voll_" + Path.GetFileName(imagePath), inPublicFolder);
                }
            }
            catch (Exception e)
            {
                _errortext = "Beim Download des Bildes ist ein Fehler aufgetreten";
                _mitaroLogger.Error(e.Message, e);
            }
        }

        /// <summary>
        /// Downloads any file by URL into the public folder under its file name. Unlike the image
        /// methods, it does not skip files that already exist, so an existing file is downloaded
        /// again.
        /// </summary>
        public async Task downloadFile(string filePath)
        {
            HttpResponseMessage response;
            string uriString = filePath;

            string cookie = "iPlanetDirectoryPro=" + _token;

            _errortext = "";

            // With UseCookies off, the handler does not use its own cookie container, so the
            // hand-built Cookie header below is the one the server receives.
            HttpClientHandler httpClientHandler = new HttpClientHandler { UseCookies = false };
            HttpClient httpClient;
            // Constructed outside any try block, so a filePath that is not an absolute URI throws
            // to the caller.
            Uri uri = new Uri(uriString);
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
            var request = new HttpRequestMessage(HttpMethod.Get, uriString);
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue(HEADERPARAM_CONTENT_TYPE_JPG));
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue(HEADERPARAM_CONTENT_TYPE_PNG));
            request.Headers.Add("Cookie", cookie);
            httpClient.BaseAddress = uri;
            httpClient.Timeout = TimeSpan.FromMinutes(1);
            try
            {

                response = await httpClient.SendAsync(request);

                if (response.StatusCode != HttpStatusCode.OK)
                {
                    // Unlike the image downloads, a non-200 status here also sets the error text.
                    _errortext = "Beim Abrufen der Datei ist ein Fehler aufgetreten";
                    Exception e = new Exception(response.StatusCode.ToString());
                    _mitaroLogger.Error(response.StatusCode.ToString(), e);
                    return;
                }
                else
                {
                    var content = await response.Content.ReadAsByteArrayAsync();
                    // Always the public folder; there is no private variant of this method.
                    CommonUtils.saveByteArray(content, Path.GetFileName(filePath), true);
                }
            }
            catch (Exception e)
            {
                _errortext = "Beim Abrufen der Datei ist ein Fehler aufgetreten";
                _mitaroLogger.Error(e.Message, e);
            }
        }

        /// <summary>
        /// Keep alive
        /// </summary>
        /// <returns></returns>
        public async Task ping()
        {
            // Skipped entirely when no connection is available, so no error text is set in that
            // case.
            if (!CommonUtils.isInternetAvailable()) return;

            HttpClient httpClient = new HttpClient();
            Uri uri = new Uri(URL_PING);
            httpClient.BaseAddress = uri;
            httpClient.Timeout = TimeSpan.FromMinutes(1);
            const string HEADERPARAM_IPLANETDIRECTORYPRO = "iplanetDirectoryPro";
            httpClient.DefaultRequestHeaders.Add(HEADERPARAM_IPLANETDIRECTORYPRO, _token);
      
            try
            {
                // Sends an empty POST and ignores the response. Only exceptions are logged.
                await httpClient.PostAsync(new Uri(URL_PING), null);
                
            }
            catch (Exception e)
            {
                _errortext = "Beim Abrufen der Benutzer ist ein Fehler aufgetreten";
                _mitaroLogger.Error(e.Message, e);
            }
        }

        /// <summary>
        /// Registers the device's push token for this app, with a platform type of "android" or
        /// "apple". It returns true only when the server answers with status 200.
        /// </summary>
        public async Task<bool> RegisterTokenForPushNotification(string pushNotificationToken, string openId)
        {
            if (!CommonUtils.isInternetAvailable()) return false;

            PushNotificationRegisterTokenDto pushNotificationRegisterTokenDto = new PushNotificationRegisterTokenDto();
            pushNotificationRegisterTokenDto.deviceId = pushNotificationToken;
            pushNotificationRegisterTokenDto.openId = openId;
            pushNotificationRegisterTokenDto.appId = APPID;
            // On any other platform, type stays at the DTO's default value and is sent that way.
            if (Device.RuntimePlatform == Device.Android)
            {
                pushNotificationRegisterTokenDto.type = "android";
            }
            else if (Device.RuntimePlatform == Device.iOS)
            {
                pushNotificationRegisterTokenDto.type = "apple";
            }

            // Serialized with the DTO's field names as they are: deviceId, openId, appId and type.
            string json = JsonConvert.SerializeObject(pushNotificationRegisterTokenDto);

            HttpClient httpClient = new HttpClient();
            Uri uri = new Uri(URL_PUSHNOTIFICATION_TOKEN_REGISTER);
            httpClient.BaseAddress = uri;
            httpClient.Timeout = TimeSpan.FromMinutes(1);
            const string HEADERPARAM_IPLANETDIRECTORYPRO = "iplanetDirectoryPro";
            httpClient.DefaultRequestHeaders.Add(HEADERPARAM_IPLANETDIRECTORYPRO, _token);

            try
            {
                HttpResponseMessage response;
                response = await httpClient.PutAsync(new Uri(URL_PUSHNOTIFICATION_TOKEN_REGISTER), new StringContent(json));
                // Only 200 counts as success. Any other status, including other 2xx codes, returns
                // false and is logged without an exception object.
                if (response.StatusCode != HttpStatusCode.OK)
                {
                    _mitaroLogger.Error("Error RegisterTokenForPushNotification  StatusCode=" + response.StatusCode.ToString(), null);
                    return false;
                }
                return true;
            }
            catch (Exception e)
            {
                _errortext = "Beim Senden des PushNotification Tokens ist ein Fehler aufgetreten";
                _mitaroLogger.Error(e.Message, e);
                return false;
            }
        }

        public async Task<bool> DeleteNotification(string notificationId)
        {
            if (!CommonUtils.isInternetAvailable()) return false;
            HttpResponseMessage response;

            HttpClient httpClient = new HttpClient();
            // The id is appended directly to the delete URL with no separator added here; for
            // example, id "42" becomes URL_NOTIFICATION_DELETE followed by "42".
            Uri uri = new Uri(URL_NOTIFICATION_DELETE + notificationId);
            httpClient.BaseAddress = uri;
            httpClient.Timeout = TimeSpan.FromMinutes(1);
            const string HEADERPARAM_IPLANETDIRECTORYPRO = "iplanetDirectoryPro";
            httpClient.DefaultRequestHeaders.Add(HEADERPARAM_IPLANETDIRECTORYPRO, _token);

            try
            {
                
                response = await httpClient.DeleteAsync(URL_NOTIFICATION_DELETE + notificationId);
                // As with the push token, only status 200 returns true, and other statuses are
                // logged without setting the error text.
                if (response.StatusCode != HttpStatusCode.OK)
                {
                    _mitaroLogger.Error("Error DeleteNotification  StatusCode=" + response.StatusCode.ToString(), null);
                    return false;
                }
                return true;
            }
            catch (Exception e)
            {
                _errortext = "Beim Löschen der NotificationId ist ein Fehler aufgetreten";
                _mitaroLogger.Error(e.Message, e);
                return false;
            }
        }

        public async Task<bool> DeleteAllNotifications()
        {
            if (!CommonUtils.isInternetAvailable()) return false;
            HttpResponseMessage response;

            HttpClient httpClient = new HttpClient();
            // Uses the literal "all" in the id position of the same delete endpoint to remove
            // every notification in one request.
            Uri uri = new Uri(URL_NOTIFICATION_DELETE + "all");
            httpClient.BaseAddress = uri;
            httpClient.Timeout = TimeSpan.FromMinutes(1);
            const string HEADERPARAM_IPLANETDIRECTORYPRO = "iplanetDirectoryPro";
            httpClient.DefaultRequestHeaders.Add(HEADERPARAM_IPLANETDIRECTORYPRO, _token);

            try
            {

                response = await httpClient.DeleteAsync(URL_NOTIFICATION_DELETE + "all");
                if (response.StatusCode != HttpStatusCode.OK)
                {
                    _mitaroLogger.Error("Error DeleteNotification  StatusCode=" + response.StatusCode.ToString(), null);
                    return false;
                }
                return true;
            }
            catch (Exception e)
            {
                _errortext = "Beim Löschen der Notifications ist ein Fehler aufgetreten";
                _mitaroLogger.Error(e.Message, e);
                return false;
            }
        }

        /// <summary>
        /// Einladungen per Mail an das Intranet-Backend senden
        /// </summary>
        /// <returns></returns>
        public async Task<ErrorMessageDto> InviteMailsToIntranet(string json)
        {
           
            // Posts the invitation JSON to the invite endpoint and returns the parsed response.
            // There is no try block, so network and JSON exceptions reach the caller.
            if (string.IsNullOrEmpty(json))
            {
                return null;
            }
            HttpClient httpClient = new HttpClient();

            const string HEADERPARAM_IPLANETDIRECTORYPRO = "iplanetDirectoryPro";
            httpClient.DefaultRequestHeaders.Add(HEADERPARAM_IPLANETDIRECTORYPRO, _token);
            httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue(HEADERPARAM_CONTENT_TYPE_JSON));
            HttpResponseMessage response;
            response = await httpClient.PostAsync(new Uri(URL_INVITE), new StringContent(json));
            if (response.IsSuccessStatusCode)
            {
                string responseString = await response.Content.ReadAsStringAsync();
                // Even on success, the server's answer is read as an ErrorMessageDto, so callers
                // must inspect its contents to see how the invitations went.
                return JsonConvert.DeserializeObject<ErrorMessageDto>(responseString);
            }
            // Wenn ein Fehler kommt, ist das Ergebnis null
            return null;
        }

        /// <summary>
        /// Returns true for any 2xx answer to a plain GET without a token. Exceptions are logged
        /// and give false, and _errortext is left unchanged.
        /// </summary>
        public async Task<bool> IsCareplanServerAvailable()
        {
            HttpClient httpClient = new HttpClient();
            Uri uri = new Uri(CAREPLAN_SERVER);
            HttpResponseMessage response;
            try
            {
                response = await httpClient.GetAsync(uri);
            }
            catch (Exception e)
            {
                _mitaroLogger.Error(e.Message, e);
                return false;
            }
            if (response != null && response.IsSuccessStatusCode)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Same check as IsCareplanServerAvailable, against the database server address.
        /// </summary>
        public async Task<bool> IsDatenbankServerAvailable()
        {
            HttpClient httpClient = new HttpClient();
            Uri uri = new Uri(DATENBANK_SERVER);
            HttpResponseMessage response;
            try
            {
                response = await httpClient.GetAsync(uri);
            }
            catch (Exception e)
            {
                _mitaroLogger.Error(e.Message, e);
                return false;
            }
            if (response != null && response.IsSuccessStatusCode)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// A static field initializer runs once, when the type is first initialized, so this keeps
        /// the base address read at that moment and does not follow later changes in ServerManager.
        /// </summary>
        private static Uri URI = new Uri(BASE_ADDRESS);

    }
}
