/*
 * Logs in against the authentication server at ServerManager.AUTHENTICATION_BASE_ADDRESS and then
 * uses the resulting session for identity, OAuth2 and session calls. AuthenticateAsync must run
 * first: it stores the credentials and, on success, Token, which the other calls put into URLs,
 * headers or cookies. AccessTokenAsync fills _accessObject, which UserInfoAsync needs;
 * AuthorizeAsync fills _code and IdentityAsync fills _attributes and OpenId. Each method builds
 * its own native handler and HttpClient inside using blocks and disposes them on return. Most
 * failures are logged through IMitaroLogger and returned as false, -1 or a failure tuple rather
 * than thrown.
 */
using Mitaro3Toolkit.Shared;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;

namespace Mitaro3Toolkit.Shared
{
    public class OneAuthentication : IOneAuthentication
    {
        #region Fields

        /// <summary>
        /// Header names used only by GetTimeLeft and RefreshPlanetCookie, which send the stored
        /// credentials in them.
        /// </summary>
        static string HEADERPARAM_USERNAME = "X-OpenAM-Username";
        static string HEADERPARAM_PASSWORD = "X-OpenAM-Password";
        /// <summary>
        /// Despite its name, this is a media type: it serves as the Accept value and as the body
        /// type of the second login POST.
        /// </summary>
        static string HEADERPARAM_CONTENT_TYPE = "application/json";
        /// <summary>
        /// Resolved once in the constructor; each catch block and most non-success status codes are
        /// reported through it.
        /// </summary>
        private IMitaroLogger _mitaroLogger;
        /// <summary>
        /// Set by AuthenticateAsync before any request, so it keeps the last value passed in even
        /// when that login fails; read by AccessTokenAsync, GetTimeLeft and RefreshPlanetCookie.
        /// </summary>
        private string _benutzername;
        private string _passwort;
        /// <summary>
        /// Filled by AuthorizeAsync from the redirect's query string.
        /// </summary>
        private string _code;
        /// <summary>
        /// The whole token response of AccessTokenAsync as a string map; while it is null,
        /// UserInfoAsync returns false without any request.
        /// </summary>
        private Dictionary<string, string> _accessObject;
        /// <summary>
        /// Built by ContentIniToDictionary and replaced on every call, so it holds at most the
        /// "uid" entry of the latest IdentityAsync response.
        /// </summary>
        private Dictionary<string, string> _attributes;
        #endregion

        #region Properties
        /// <summary>
        /// Read from ServerManager on every access, so a changed server address applies to the next
        /// request.
        /// </summary>
        private static String BASE_ADDRESS
        {
            get { return ServerManager.AUTHENTICATION_BASE_ADDRESS; }
        }
        /// <summary>
        /// Set only by a successful AuthenticateAsync. Before that it is null, and string
        /// concatenation turns it into nothing, so IdentityAsync would request "...?subjectid="
        /// with an empty value.
        /// </summary>
        public string Token { get; set; }
        public string OpenId { get; set; }
        #endregion
        /// <summary>
        /// The logger must already be registered with the dependency service when this object is
        /// created.
        /// </summary>
        public OneAuthentication()
        {
            _mitaroLogger = DependencyServiceManager.DependencyService.Get<IMitaroLogger>();
        }
        /// <summary>
        /// Runs a two-step callback login. The first POST with an empty body returns a JSON form
        /// whose callbacks are filled with the credentials. That form is posted back, and the
        /// session tokenId is read from the answer. The tuple carries success plus a German
        /// message: a credentials hint for 401/403, a connection error for other statuses, a token
        /// error when no tokenId arrives, or the exception text.
        /// </summary>
        public async Task<Tuple<bool, string>> AuthenticateAsync(string benutzername, string passwort)
        {
            HttpResponseMessage response = null;
            _benutzername = benutzername;
            _passwort = passwort;
            using (var handler = new ModernHttpClient.NativeMessageHandler())
            {
                using (var httpClient = new HttpClient(handler))
                {
                    httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue(HEADERPARAM_CONTENT_TYPE));
                    // Thirty seconds, shorter than the one-minute limit the other calls use; a
                    // timeout surfaces as an exception and takes the catch path.
                    httpClient.Timeout = TimeSpan.FromSeconds(30);
                    try
                    {
                        // An empty body asks the server for the callback template rather than
                        // submitting anything.
                        StringContent content = new StringContent("");
                        response = await httpClient.PostAsync(BASE_ADDRESS + "/json/authenticate", content);
                        string errorText = "";
                        if (response.StatusCode != System.Net.HttpStatusCode.OK)
                        {
                            if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized || response.StatusCode == System.Net.HttpStatusCode.Forbidden)
                            {
                                errorText = "Verifizierung fehlgeschlagen." + Environment.NewLine + "Bitte überprüfen Sie Benutzername und Passwort.";
                            }
                            else
                            {
                                errorText = "Verbindungsfehler";
                            }
                            return Tuple.Create(false, errorText);
                        }
                        string httpResult = await response.Content.ReadAsStringAsync();
                        JObject jsonDyn = JObject.Parse(httpResult);
                        // Assumes the first callback takes the username and the second the
                        // password, each in its first input. If the server sends a different
                        // layout, the indexers throw, and the catch returns a failure tuple.
                        jsonDyn["callbacks"][0]["input"][0]["value"] = _benutzername;
                        jsonDyn["callbacks"][1]["input"][0]["value"] = _passwort;

                        // The modified template is sent back in full as UTF-8 JSON, so every other
                        // field the server put into it returns unchanged.
                        response = await httpClient.PostAsync(BASE_ADDRESS + "/json/authenticate", new StringContent(jsonDyn.ToString(), Encoding.UTF8, HEADERPARAM_CONTENT_TYPE));
                        errorText = "";
                        if (response.StatusCode != System.Net.HttpStatusCode.OK)
                        {
                            if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized || response.StatusCode == System.Net.HttpStatusCode.Forbidden)
                            {
                                errorText = "Verifizierung fehlgeschlagen." + Environment.NewLine + "Bitte überprüfen Sie Benutzername und Passwort.";
                            }
                            else
                            {
                                errorText = "Verbindungsfehler";
                            }
                            return Tuple.Create(false, errorText);
                        }
                        httpResult = await response.Content.ReadAsStringAsync();
                        // A null result means the answer held no tokenId, which yields the third
                        // failure message instead of a status-based one.
                        String token = ParseHttpResponse(httpResult);
                        if (token != null)
                        {
                            Token = token;
                            return Tuple.Create(true, "");
                        }
                        return Tuple.Create(false, "Token konnte nicht empfangen werden.");
                    }
                    catch (Exception e)
                    {
                        // Disposes whichever response arrived last before the exception, which may
                        // be the first or the second login reply.
                        if (response != null)
                        {
                            response.Dispose();
                        }
                        _mitaroLogger.Error(e.Message, e);
                        return Tuple.Create(false, ("Verbindungsversuch fehlgeschlagen" + "\n" + e.Message));
                    }
                }
            }
        }
        /// <summary>
        /// Asks the server for the attributes of the session in Token and takes OpenId from the
        /// "uid" attribute. The body is line-based text, not JSON, and is parsed by
        /// ContentIniToDictionary. Cookies and redirects are off, so only the token in the query
        /// identifies the session. The token is appended to the URL without escaping.
        /// </summary>
        public async Task<Tuple<bool, string>> IdentityAsync()
        {
            HttpResponseMessage response = null;
            using (var handler = new ModernHttpClient.NativeMessageHandler { UseCookies = false, AllowAutoRedirect = false })
            {
                using (var httpClient = new HttpClient(handler))
                {
                    httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                    httpClient.Timeout = TimeSpan.FromMinutes(1);
                    HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, new Uri(BASE_ADDRESS + "/identity/attributes?subjectid=" + GetToken()));
                    try
                    {
                        response = await httpClient.SendAsync(request);
                        if (response.StatusCode != System.Net.HttpStatusCode.OK)
                        {
                            // Only the status code is logged; the caller gets a fixed message
                            // without it.
                            _mitaroLogger.Error($"{response.StatusCode}");
                            return Tuple.Create(false, "OpenId konnte nicht empfangen werden.");
                        }
                        else
                        {
                            String res = await response.Content.ReadAsStringAsync();
                            ContentIniToDictionary(res);
                        }
                        // A missing "uid" key throws here, and the catch returns false with the
                        // exception message.
                        OpenId = _attributes["uid"];
                        if (OpenId != null)
                        {
                            return Tuple.Create(true, "");
                        }
                        return Tuple.Create(false, "OpenId konnte nicht empfangen werden.");
                    }
                    catch (Exception e)
                    {
                        if (response != null)
                        {
                            response.Dispose();
                        }
                        _mitaroLogger.Error(e.Message, e);
                        return Tuple.Create(false, e.Message);
                    }
                }
            }
        }
        /// <summary>
        /// Requests an OAuth2 authorization code with the session token sent as a hand-made cookie.
        /// With redirects switched off, the 302 Found response itself comes back, and the code is
        /// read from its Location header. Any other status, or an exception, returns false.
        /// </summary>
        public async Task<bool> AuthorizeAsync()
        {

            HttpResponseMessage response = null;
            string contentType = "application/x-www-form-urlencoded";
            String clientID = "YOUR_CLIENT_ID";
            using (var handler = new ModernHttpClient.NativeMessageHandler { UseCookies = true, AllowAutoRedirect = false })
            {
                using (var httpClient = new HttpClient(handler))
                {
                    httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue(contentType));
                    httpClient.Timeout = TimeSpan.FromMinutes(1);
                    HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, BASE_ADDRESS + "/oauth2/authorize");
                    request.Headers.Add("Cookie", "iPlanetDirectoryPro=" + Token);
                    string content = string.Format("response_type=code&client_id={0}", clientID);
                    request.Content = new StringContent(content, Encoding.UTF8, contentType);
                    // Length counts characters, which equals the UTF-8 byte count because this
                    // form body is plain ASCII.
                    request.Content.Headers.ContentLength = content.Length;
                    try
                    {
                        response = await httpClient.SendAsync(request);
                        if (response.StatusCode != System.Net.HttpStatusCode.Found)
                        {
                            _mitaroLogger.Error($"{response.StatusCode}");
                            return false;
                        }
                        // Uri.Query starts with '?', so the split leaves the parameters at index
                        // 1. The value of the second parameter is then taken:
                        // "?scope=openid&code=abc" gives "abc". With fewer than two parameters, or
                        // no Location header, this throws and the method returns false.
                        _code = response.Headers.Location.Query.Split('?')[1].Split('&')[1].Split('=')[1];

                        return true;
                    }
                    catch (Exception e)
                    {
                        if (response != null)
                        {
                            response.Dispose();
                        }
                        _mitaroLogger.Error(e.Message, e);
                        return false;
                    }
                }
            }

        }
        /// <summary>
        /// Gets OAuth2 tokens with the password grant, using the credentials stored by
        /// AuthenticateAsync and Basic client authentication. On 200 the whole JSON is kept in
        /// _accessObject and its id_token is decoded by parseIdToken. _accessObject is assigned
        /// before parseIdToken runs, so it stays set even when decoding throws and the method
        /// returns false.
        /// </summary>
        public async Task<bool> AccessTokenAsync()
        {

            HttpResponseMessage response = null;
            String clientID = "YOUR_CLIENT_ID";
            String clientSecret = "YOUR_CLIENT_SECRET";
            String cacheControl = "no-cache";
            string contentType = "application/x-www-form-urlencoded";
            using (var handler = new ModernHttpClient.NativeMessageHandler { UseCookies = true, AllowAutoRedirect = false })
            {
                using (var httpClient = new HttpClient(handler))
                {

                    httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                    httpClient.Timeout = TimeSpan.FromMinutes(1);

                    HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, BASE_ADDRESS + "/oauth2/access_token");
                    request.Headers.Add("Cache-Control", cacheControl);

                    var byteArray = new UTF8Encoding().GetBytes($"{clientID}:{clientSecret}");
                    // Put on the client defaults, which is equivalent to a request header here
                    // because this client sends only one request.
                    httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(byteArray));

                    // Credentials are URL-escaped, so "a&b" is sent as "a%26b", and a null
                    // credential becomes an empty value.
                    string content = "grant_type=password&username=" + Uri.EscapeDataString(_benutzername ?? "") + "&password=" + Uri.EscapeDataString(_passwort ?? "") + "&scope=openid";
                    request.Content = new StringContent(content, Encoding.UTF8, contentType);
                    request.Content.Headers.ContentLength = content.Length;
                    try
                    {
                        response = await httpClient.SendAsync(request);
                        if (response.StatusCode != System.Net.HttpStatusCode.OK)
                        {
                            _mitaroLogger.Error($"{response.StatusCode}");
                            return false;
                        }

                        String res = await response.Content.ReadAsStringAsync();

                        JObject resultObject = JObject.Parse(res);

                        String refreshToken = (String)resultObject["refresh_token"];
                        String accessToken = (String)resultObject["access_token"];
                        _accessObject = JsonConvert.DeserializeObject<Dictionary<string, string>>(res);
                        parseIdToken();
                        return true;
                    }
                    catch (Exception e)
                    {
                        _mitaroLogger.Error(e.Message, e);
                        if (response != null)
                        {
                            response.Dispose();
                        }

                        return false;
                    }
                }
            }
        }
        /// <summary>
        /// Calls the userinfo endpoint with the stored access token as a Bearer header and reports
        /// only whether a 200 response with a flat JSON object came back.
        /// </summary>
        public async Task<bool> UserInfoAsync()
        {
            if (_accessObject == null)
            {
                return false;
            }

            using (var handler = new ModernHttpClient.NativeMessageHandler { UseCookies = false, AllowAutoRedirect = false })
            {
                using (var httpClient = new HttpClient(handler))
                {

                    httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                    HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, new Uri(BASE_ADDRESS + "/oauth2/userinfo"));
                    // This lookup sits before the try, so a token response without "access_token"
                    // throws a KeyNotFoundException out of the method instead of returning false.
                    request.Headers.Add("Authorization", "Bearer " + _accessObject["access_token"]);
                    httpClient.Timeout = TimeSpan.FromMinutes(1);
                    try
                    {
                        HttpResponseMessage response = await httpClient.SendAsync(request);
                        if (response.StatusCode != System.Net.HttpStatusCode.OK)
                        {
                            _mitaroLogger.Error($"{response.StatusCode}");
                            return false;
                        }
                        String res = await response.Content.ReadAsStringAsync();
                        // A body that does not deserialize into a string-to-string map lands in
                        // the catch and returns false.
                        var userObject = JsonConvert.DeserializeObject<Dictionary<string, string>>(res);
                        return true;
                    }
                    catch (Exception e)
                    {
                        _mitaroLogger.Error(e.Message, e);
                        return false;
                    }
                }
            }

        }
        /// <summary>
        /// Asks the server whether the session in Token is still valid, sending the token both in
        /// the path and as a cookie. A non-200 status gives false, and so does a missing or
        /// non-boolean "valid" field, because the cast then throws into the catch.
        /// </summary>
        public async Task<bool> ValidateAsync()
        {
            using (var handler = new ModernHttpClient.NativeMessageHandler())
            {
                using (var httpClient = new HttpClient())
                {
                    httpClient.DefaultRequestHeaders.Add("Cookie", "iPlanetDirectoryPro=" + Token);
                    httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue(HEADERPARAM_CONTENT_TYPE));
                    httpClient.Timeout = TimeSpan.FromMinutes(1);
                    try
                    {
                        HttpResponseMessage response = await httpClient.PostAsync(BASE_ADDRESS + "/json/sessions/" + Token + "?_action=validate", null);
                        if (response.StatusCode != System.Net.HttpStatusCode.OK)
                        {
                            _mitaroLogger.Error($"{response.StatusCode}");
                            return false;
                        }
                        string httpResult = await response.Content.ReadAsStringAsync();
                        JObject resultObject = JObject.Parse(httpResult);
                        return (bool)resultObject["valid"];
                    }
                    catch (Exception e)
                    {
                        _mitaroLogger.Error(e.Message, e);
                        return false;
                    }
                }
            }
        }
        /// <summary>
        /// Asks how long the session in Token has left and returns the "maxtime" number from the
        /// reply. The token is sent as a header and in the query, and the stored credentials go in
        /// the two named headers. -1 stands for any failure: a non-200 status, unparsable JSON or a
        /// maxtime that cannot be cast to long.
        /// </summary>
        public async Task<long> GetTimeLeft()
        {
            using (var handler = new ModernHttpClient.NativeMessageHandler())
            {
                using (var httpClient = new HttpClient())
                {
                    httpClient.DefaultRequestHeaders.Add("iPlanetDirectoryPro", Token);
                    httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue(HEADERPARAM_CONTENT_TYPE));
                    httpClient.DefaultRequestHeaders.Add(HEADERPARAM_USERNAME, _benutzername);
                    httpClient.DefaultRequestHeaders.Add(HEADERPARAM_PASSWORD, _passwort);
                    httpClient.Timeout = TimeSpan.FromMinutes(1);
                    try
                    {
                        HttpResponseMessage response = await httpClient.PostAsync(BASE_ADDRESS + "/json/sessions/?_action=getTimeLeft&tokenId=" + Token, null);
                        if (response.StatusCode != System.Net.HttpStatusCode.OK)
                        {
                            _mitaroLogger.Error($"{response.StatusCode}");
                            return -1;
                        }
                        string httpResult = await response.Content.ReadAsStringAsync();
                        JObject resultObject = JObject.Parse(httpResult);
                        return (long)resultObject["maxtime"];
                    }
                    catch (Exception e)
                    {
                        _mitaroLogger.Error(e.Message, e);
                        return -1;
                    }
                }
            }
        }
        /// <summary>
        /// Asks the server whether the session is active, with refresh=true in the query, using the
        /// same headers as GetTimeLeft. True needs a 200 status and a "maxtime" that casts to long;
        /// otherwise the cast throws into the catch and the method returns false.
        /// </summary>
        public async Task<bool> RefreshPlanetCookie()
        {
            using (var handler = new ModernHttpClient.NativeMessageHandler())
            {
                using (var httpClient = new HttpClient())
                {
                    httpClient.DefaultRequestHeaders.Add("iPlanetDirectoryPro", Token);
                    httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue(HEADERPARAM_CONTENT_TYPE));
                    httpClient.DefaultRequestHeaders.Add(HEADERPARAM_USERNAME, _benutzername);
                    httpClient.DefaultRequestHeaders.Add(HEADERPARAM_PASSWORD, _passwort);
                    httpClient.Timeout = TimeSpan.FromMinutes(1);
                    try
                    {
                        HttpResponseMessage response = await httpClient.PostAsync(BASE_ADDRESS + "/json/sessions/?_action=isActive&refresh=true&tokenId=" + Token, null);
                        if (response.StatusCode != System.Net.HttpStatusCode.OK)
                        {
                            _mitaroLogger.Error($"{response.StatusCode}");
                            return false;
                        }
                        string httpResult = await response.Content.ReadAsStringAsync();
                        JObject resultObject = JObject.Parse(httpResult);
                        long maxtime = (long)resultObject["maxtime"];
                        return true;
                    }
                    catch (Exception e)
                    {
                        _mitaroLogger.Error(e.Message, e);
                        return false;
                    }
                }
            }
        }
        /// <summary>
        /// Splits the id_token in _accessObject at '.' into header, claims and signature. It turns
        /// each part from base64url into standard base64 by mapping '-' to '+' and '_' to '/' and
        /// padding with '=' to a multiple of four. Each part is then decoded as UTF-8. A token with
        /// fewer than three parts, or no id_token key, throws into the catch of AccessTokenAsync.
        /// </summary>
        private void parseIdToken()
        {
            string claimBase64 = _accessObject["id_token"].Split('.')[1];
            claimBase64 = claimBase64.Replace('-', '+').Replace('_', '/');
            // Padding worked through: a 22-character part gets (4 - 22 % 4) % 4 = 2 '=' characters
            // to reach 24, and a 24-character part gets (4 - 0) % 4 = 0.
            string claimPaddedBase64 = claimBase64.PadRight(claimBase64.Length + (4 - claimBase64.Length % 4) % 4, '=');

            string signatureBase64 = _accessObject["id_token"].Split('.')[2];
            signatureBase64 = signatureBase64.Replace('-', '+').Replace('_', '/');
            string signaturePaddedBase64 = signatureBase64.PadRight(signatureBase64.Length + (4 - signatureBase64.Length % 4) % 4, '=');

            string headerBase64 = _accessObject["id_token"].Split('.')[0];
            headerBase64 = headerBase64.Replace('-', '+').Replace('_', '/');
            string headerPaddedBase64 = headerBase64.PadRight(headerBase64.Length + (4 - headerBase64.Length % 4) % 4, '=');

            //Convert From Base64 encoding
            string claimconvertedstr = Encoding.UTF8.GetString(Convert.FromBase64String(claimPaddedBase64));
            string signatureconvertedstr = Encoding.UTF8.GetString(Convert.FromBase64String(signaturePaddedBase64));
            string headerconvertedstr = Encoding.UTF8.GetString(Convert.FromBase64String(headerPaddedBase64));
        }

        /// <summary>
        /// Exchanges a refresh token for new tokens with the same Basic client authentication as
        /// AccessTokenAsync. True means a 200 status with a JSON body. Nothing from the response is
        /// written to _accessObject or Token, so they keep their earlier values.
        /// </summary>
        public async Task<bool> RefreshTokenAsync(String refreshToken)
        {

            HttpResponseMessage response = null;
            String clientID = "YOUR_CLIENT_ID";
            String clientSecret = "YOUR_CLIENT_SECRET";
            String cacheControl = "no-cache";
            string contentType = "application/x-www-form-urlencoded";
            using (var handler = new ModernHttpClient.NativeMessageHandler { UseCookies = true, AllowAutoRedirect = false })
            {
                using (var httpClient = new HttpClient(handler))
                {

                    httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                    httpClient.Timeout = TimeSpan.FromMinutes(1);

                    HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, BASE_ADDRESS + "/oauth2/access_token");
                    request.Headers.Add("Cache-Control", cacheControl);

                    var byteArray = new UTF8Encoding().GetBytes($"{clientID}:{clientSecret}");
                    httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(byteArray));

                    // The refresh token is put into the body as given, without the URL escaping
                    // AccessTokenAsync applies to the credentials.
                    string content = string.Format("grant_type=refresh_token&refresh_token=" + refreshToken);
                    request.Content = new StringContent(content, Encoding.UTF8, contentType);
                    request.Content.Headers.ContentLength = content.Length;
                    try
                    {
                        response = await httpClient.SendAsync(request);
                        if (response.StatusCode != System.Net.HttpStatusCode.OK)
                        {
                            _mitaroLogger.Error($"{response.StatusCode}");
                            return false;
                        }
                        String res = await response.Content.ReadAsStringAsync();
                        JObject resultObject = JObject.Parse(res);
                        return true;
                    }
                    catch (Exception e)
                    {
                        _mitaroLogger.Error(e.Message, e);
                        if (response != null)
                        {
                            response.Dispose();
                        }

                        return false;
                    }
                }
            }
        }
        /// <summary>
        /// Returns the session "tokenId" of the raw JSON. Null means there is none, for example
        /// when the server still asks for callbacks under an "authId".
        /// </summary>
        private String ParseHttpResponse(String json)
        {
            // The check runs on the raw text, so "tokenId" appearing anywhere, even inside a
            // value, leads to deserialization.
            if (json.Contains("tokenId"))
            {
                return (JsonConvert.DeserializeObject<TokenResultShort>(json)).TokenId;
            }
            return null;
        }
        /// <summary>
        /// Returns the same value as the Token property; IdentityAsync reads the token through
        /// this.
        /// </summary>
        public string GetToken()
        {
            return Token;
        }
        /// <summary>
        /// Scans the line-based attribute text for a line "userdetails.attribute.name=uid" and
        /// takes what follows '=' on the next line as the value. For example, the lines
        /// "userdetails.attribute.name=uid" and "userdetails.attribute.value=jdoe" give {"uid":
        /// "jdoe"}. Text after a second '=' in the value line is dropped. With "\r\n" line endings,
        /// "uid\r" does not match. A repeated uid block makes Add throw, and so does a uid line at
        /// the very end when it reads the next line. These exceptions reach the catch in
        /// IdentityAsync.
        /// </summary>
        void ContentIniToDictionary(string content) {
            string[] lines = content.Split('\n');
            Dictionary<string, string> dics = new Dictionary<string, string>();
            // Starting at 1 skips the first line, so a match on that line is never seen.
            for (int i = 1; i < lines.Length; i++)
            {
                string[] attr = lines[i].Split('=');
                if (attr[0].Equals("userdetails.attribute.name") && attr[1].Equals("uid"))
                {
                    String[] value = lines[i + 1].Split('=');
                    dics.Add(attr[1], value[1]);
                }
            }
            _attributes = dics;
        }
        /// <summary>
        /// Ends the session by sending Token in a header to the logout action; true means the
        /// server answered 200. Token itself is left unchanged.
        /// </summary>
        public async Task<bool> LogoutAsync()
        {
            using (var handler = new ModernHttpClient.NativeMessageHandler())
            {
                using (var httpClient = new HttpClient())
                {
                    httpClient.DefaultRequestHeaders.Add("iPlanetDirectoryPro", Token);
                    httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue(HEADERPARAM_CONTENT_TYPE));
                    httpClient.Timeout = TimeSpan.FromMinutes(1);
                    try
                    {
                        HttpResponseMessage response = await httpClient.PostAsync(BASE_ADDRESS + "/json/sessions/?_action=logout", null);
                        if (response.StatusCode != System.Net.HttpStatusCode.OK)
                        {
                            _mitaroLogger.Error($"{response.StatusCode}");
                            return false;
                        }
                        string httpResult = await response.Content.ReadAsStringAsync();
                        return true;
                    }
                    catch (Exception e)
                    {
                        _mitaroLogger.Error(e.Message, e);
                        return false;
                    }
                }
            }
        }
    }
}
