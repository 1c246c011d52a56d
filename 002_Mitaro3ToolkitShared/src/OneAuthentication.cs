/*
 * Signs a user in to an authentication server over HTTP and keeps the resulting session and OAuth2
 * data on the instance for later calls. AuthenticateAsync has to run first: it posts an empty body
 * to /json/authenticate, fills the username and password into the callbacks the server returns,
 * posts that document back and stores the session tokenId in Token. Later calls send that Token as
 * a cookie, a header, a query value or a path segment. AccessTokenAsync stores the token
 * endpoint's JSON in _accessObject, and UserInfoAsync and parseIdToken depend on it. Each method
 * builds its own HttpClient, logs any failure and reports it through its return value (false, -1
 * or a tuple with a message).
 */
using Mitaro3Toolkit.Interfaces;
using Mitaro3Toolkit.Shared;
using Mitaro3Toolkit.Shared.Services;
using Mitaro3Toolkit.Shared.Views;
using ModernHttpClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;

namespace Mitaro3Toolkit.Shared
{
    /// <summary>
    /// This class should not be run on a ui-thread!
    /// </summary>
    public class OneAuthentication : IOneAuthentication
    {
        /// <summary>
        /// Resolved once in the constructor; every failure path, including non-OK status codes,
        /// writes to this logger.
        /// </summary>
        IMitaroLogger _mitaroLogger;
        /// <summary>
        /// Set only by AuthenticateAsync; stays null before that. AccessTokenAsync, GetTimeLeft and
        /// RefreshPlanetCookie resend these credentials.
        /// </summary>
        string _benutzername;
        string _passwort;
        /// <summary>
        /// Filled by AuthorizeAsync with the value cut out of the redirect's query string.
        /// </summary>
        string _code;
        /// <summary>
        /// JSON body from the token endpoint, held as string pairs. UserInfoAsync refuses to run
        /// while this is null, and parseIdToken reads its "id_token" entry.
        /// </summary>
        Dictionary<string, string> _accessObject;
        /// <summary>
        /// Replaced on every IdentityAsync call that gets a 200 response; it holds the "uid" entry
        /// at most.
        /// </summary>
        Dictionary<string, string> _attributes;
        /// <summary>
        /// Expression-bodied, so ServerManager is read on each access and a changed address takes
        /// effect on the next request.
        /// </summary>
        static string BASE_ADDRESS => ServerManager.AUTHENTICATION_BASE_ADDRESS;
        static string HEADERPARAM_USERNAME = "X-OpenAM-Username";
        static string HEADERPARAM_PASSWORD = "X-OpenAM-Password";
        static string HEADERPARAM_CONTENT_TYPE = "application/json";
        /// <summary>
        /// Session token id from the authenticate exchange. It is only assigned when the second
        /// POST returns a tokenId, and a failed attempt leaves the previous value in place.
        /// </summary>
        public string Token { get; set; }
        /// <summary>
        /// Set by IdentityAsync from the "uid" attribute.
        /// </summary>
        public string OpenId { get; set; }

        public OneAuthentication()
        {
            _mitaroLogger = DependencyServiceManager.DependencyService.Get<IMitaroLogger>();
        }

        /// <summary>
        /// Returns (true, "") once Token is set. Otherwise it returns false with a user-facing
        /// message: 401/403 gives a credentials message, other statuses give a connection message,
        /// and exceptions give a prefix plus the exception text.
        /// </summary>
        public async System.Threading.Tasks.Task<Tuple<bool, string>> AuthenticateAsync(string benutzername, string passwort)
        {
            // Declared outside the try so the catch can dispose whichever response was received
            // last.
            HttpResponseMessage response = null;
            _benutzername = benutzername;
            _passwort = passwort;

            using (var handler = new NativeMessageHandler())
            using (var httpClient = new HttpClient(handler))
            {
                httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue(HEADERPARAM_CONTENT_TYPE));
                // Thirty seconds here, where the other calls allow one minute.
                httpClient.Timeout = TimeSpan.FromSeconds(30);

                try
                {
                    //first request
                    //initialordner empty string mit content type ist nicht gleich null aber ein leerer string ""
                    StringContent content = new StringContent("");
                    // The empty POST opens the exchange; a 200 reply carries the JSON document
                    // with the callbacks to fill in.
                    response = await httpClient.PostAsync(BASE_ADDRESS + "/json/authenticate", content);
                    if (response.StatusCode != HttpStatusCode.OK)
                    {
                        string errorMessage = "";
                        if (response.StatusCode == HttpStatusCode.Unauthorized || response.StatusCode == HttpStatusCode.Forbidden)
                            errorMessage = "Verifizierung fehlgeschlagen." + Environment.NewLine + "Bitte überprüfen Sie Benutzername und Passwort.";
                        else
                            errorMessage = "Verbindungsfehler";
                        return Tuple.Create(false, errorMessage);
                    }
                    //request mit password und username, dritte Schicht. zweite Request.
                    string contentString = await response.Content.ReadAsStringAsync();
                    // Parsing throws on a non-JSON body. A missing "callbacks" array, or fewer
                    // than two callbacks, makes the indexers below throw. Either way the catch
                    // returns false. Index 0 is taken to be the username callback and index 1 the
                    // password callback.
                    JObject contentJson = JObject.Parse(contentString);
                    //Hier wird Username zur request hinzugefügt.
                    contentJson["callbacks"][0]["input"][0]["value"] = _benutzername;
                    //Hier wird das Password zum JSON-Objekt hinzugefügt.
                    contentJson["callbacks"][1]["input"][0]["value"] = _passwort;
                    // The whole modified document is posted back, so any other fields the server
                    // sent, such as an authId, go back to it unchanged.
                    HttpContent encodedContent2 = new StringContent(contentJson.ToString(), Encoding.UTF8, HEADERPARAM_CONTENT_TYPE);
                    response = await httpClient.PostAsync(BASE_ADDRESS + "/json/authenticate", encodedContent2);
                    if (response.StatusCode != HttpStatusCode.OK)
                    {
                        string errorMessage = "";
                        if (response.StatusCode == HttpStatusCode.Unauthorized || response.StatusCode == HttpStatusCode.Forbidden)
                            errorMessage = "Verifizierung fehlgeschlagen." + Environment.NewLine + "Bitte überprüfen Sie Benutzername und Passwort.";
                        else
                            errorMessage = "Verbindungsfehler";
                        return Tuple.Create(false, errorMessage);
                    }

                    string requestRaw = await response.Content.ReadAsStringAsync();
                    // A successful second POST can still carry an authId, meaning more callbacks
                    // are expected. Only a session tokenId is stored as Token.
                    string responseString = ParseHttpResponse(requestRaw);
                    // Null means the body had no tokenId, so Token is left untouched.
                    if (responseString != null)
                    {
                        Token = responseString;
                        return Tuple.Create(true, "");
                    }
                    return Tuple.Create(false, "Token konnte nicht empfangen werden.");
                }
                catch (Exception ex)
                {
                    // The using blocks dispose the client and handler, but the response has to be
                    // disposed here.
                    if (response != null)
                        response.Dispose();
                    _mitaroLogger.Error(ex.Message, ex);
                    return Tuple.Create(false, "Verbindungsversuch fehlgeschlagen\n" + ex.Message);
                }
            }
        }
        /// <summary>
        /// Looks up the uid of the session owner. It posts the session token as the subjectid query
        /// value and parses the line-based reply through ContentIniToDictionary.
        /// </summary>
        public async Task<Tuple<bool, string>> IdentityAsync()
        {
            HttpResponseMessage response = null;

            // Redirects are not followed, so a 3xx reply counts as non-OK and fails.
            using (var handler = new NativeMessageHandler() { UseCookies = false, AllowAutoRedirect = false })
            using (var httpClient = new HttpClient(handler))
            {
                httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                httpClient.Timeout = TimeSpan.FromMinutes(1);

                // GetToken returns Token. Before a successful AuthenticateAsync it is null, and
                // the query then ends in an empty subjectid.
                var httpRequest = new HttpRequestMessage(HttpMethod.Post, new Uri(BASE_ADDRESS + "/identity/attributes?subjectid=" + GetToken()));

                try
                {
                    response = await httpClient.SendAsync(httpRequest);

                    if (response.StatusCode != System.Net.HttpStatusCode.OK)
                    {
                        // Only the status code is logged; there is no exception object to pass.
                        _mitaroLogger.Error(response.StatusCode.ToString(), null);
                        return Tuple.Create(false, "OpenId konnte nicht empfangen werden.");
                    }
                    else
                    {
                        string responseText = await response.Content.ReadAsStringAsync();
                        ContentIniToDictionary(responseText);
                    }
                    // If the body had no uid, this throws (KeyNotFoundException) and the catch
                    // returns false with the exception message.
                    OpenId = _attributes["uid"];
                    if (OpenId != null)
                    {
                        return Tuple.Create(true, "");
                    }
                    return Tuple.Create(false, "OpenId konnte nicht empfangen werden.");
                }
                catch (Exception ex)
                {
                    if (response != null)
                        response.Dispose();
                    _mitaroLogger.Error(ex.Message, ex);
                    return Tuple.Create(false, ex.Message);
                }
            }
        }
        /// <summary>
        /// Asks the OAuth2 authorize endpoint for a code, using the session token as the
        /// iPlanetDirectoryPro cookie. Redirects are turned off so the 302 and its Location header
        /// come back to this code.
        /// </summary>
        public async System.Threading.Tasks.Task<bool> AuthorizeAsync()
        {
            HttpResponseMessage response = null;
            string mediaType = "application/x-www-form-urlencoded";
            string clientId = "CLIENT_ID_PLACEHOLDER";

            using (var handler = new NativeMessageHandler() { UseCookies = true, AllowAutoRedirect = false })
            using (var httpClient = new HttpClient(handler))
            {
                httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue(mediaType));
                httpClient.Timeout = TimeSpan.FromMinutes(1);

                //Authorize

                var httpRequest = new HttpRequestMessage(HttpMethod.Post, BASE_ADDRESS + "/oauth2/authorize");
                httpRequest.Headers.Add("Cookie", "iPlanetDirectoryPro=" + Token);

                // The client id is sent as is, without escaping.
                string postData = string.Format("response_type=code&client_id={0}", clientId);
                httpRequest.Content = new StringContent(postData, Encoding.UTF8, mediaType);
                // The length counts characters, which matches the UTF-8 byte count only while the
                // form data is ASCII.
                httpRequest.Content.Headers.ContentLength = postData.Length;

                try
                {
                    response = await httpClient.SendAsync(httpRequest);

                    // Only 302 Found counts as success; a 200 or another redirect code returns
                    // false.
                    if (response.StatusCode != HttpStatusCode.Found)
                    {
                        _mitaroLogger.Error(response.StatusCode.ToString(), null);
                        return false;
                    }
                    // Uri.Query keeps its leading '?', so Split('?')[1] is the text after it. Then
                    // the second '&' field is taken, then its value after '='. Example:
                    // "?state=x&code=abc" gives "state=x&code=abc", then "code=abc", then "abc". A
                    // missing Location or fewer than two fields throws, and the catch returns
                    // false.
                    _code = response.Headers.Location.Query.Split('?')[1].Split('&')[1].Split('=')[1];

                    return true;
                }
                catch (Exception ex)
                {
                    if (response != null)
                        response.Dispose();
                    _mitaroLogger.Error(ex.Message, ex);
                    return false;
                }
            }
        }
        /// <summary>
        /// Resource-owner password grant. It authenticates the client with HTTP Basic and sends the
        /// stored username and password, then keeps the whole JSON reply in _accessObject and
        /// decodes its id_token.
        /// </summary>
        public async System.Threading.Tasks.Task<bool> AccessTokenAsync()
        {
            HttpResponseMessage response = null;
            string clientId = "CLIENT_ID_PLACEHOLDER";
            string byteString = "CLIENT_SECRET_PLACEHOLDER";
            string cacheControl = "no-cache";
            string mediaType = "application/x-www-form-urlencoded";

            using (var handler = new NativeMessageHandler() { UseCookies = true, AllowAutoRedirect = false })
            using (var httpClient = new HttpClient(handler))
            {
                httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                httpClient.Timeout = TimeSpan.FromMinutes(1);

                //Access-Token

                var httpRequest = new HttpRequestMessage(HttpMethod.Post, BASE_ADDRESS + "/oauth2/access_token");
                httpRequest.Headers.Add("Cache-Control", cacheControl);

                byte[] infoByte = new System.Text.UTF8Encoding().GetBytes(clientId + ":" + byteString);
                // Basic credentials are the Base64 of UTF-8 "clientId:secret". They are set on the
                // client's default headers, which apply to the single request this client sends.
                httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(infoByte));

                // Null credentials become empty strings. EscapeDataString percent-encodes braces,
                // so string.Format finds no format items in the escaped values.
                string postData = string.Format("grant_type=password&username=" + Uri.EscapeDataString(_benutzername ?? "") + "&password=" + Uri.EscapeDataString(_passwort ?? "") + "&scope=openid");
                httpRequest.Content = new StringContent(postData, Encoding.UTF8, mediaType);
                httpRequest.Content.Headers.ContentLength = postData.Length;

                try
                {
                    response = await httpClient.SendAsync(httpRequest);

                    if (response.StatusCode != HttpStatusCode.OK)
                    {
                        _mitaroLogger.Error(response.StatusCode.ToString(), null);
                        return false;
                    }

                    string responseText = await response.Content.ReadAsStringAsync();
                    // A non-JSON body throws here, and the method returns false.
                    JObject responseJson = JObject.Parse(responseText);
                    string refreshToken = (string)responseJson["refresh_token"];
                    string accessToken = (string)responseJson["access_token"];

                    // Assigned before parseIdToken runs. If decoding then throws, the method
                    // returns false but _accessObject stays set, and UserInfoAsync can still use
                    // its access_token.
                    _accessObject = JsonConvert.DeserializeObject<Dictionary<string, string>>(responseText);

                    // Throws when id_token is missing or malformed, and the catch turns that into
                    // false.
                    parseIdToken();

                    return true;
                }
                catch (Exception ex)
                {
                    _mitaroLogger.Error(ex.Message, ex);
                    if (response != null)
                        response.Dispose();
                    return false;
                }
            }
        }
        /// <summary>
        /// Needs AccessTokenAsync to have filled _accessObject. It returns true when the userinfo
        /// endpoint answers 200 with a body that deserializes to string pairs.
        /// </summary>
        public async System.Threading.Tasks.Task<bool> UserInfoAsync()
        {
            if (_accessObject == null)
                return false;

            using (var handler = new NativeMessageHandler() { UseCookies = false, AllowAutoRedirect = false })
            using (var httpClient = new HttpClient(handler))
            {
                httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

                HttpResponseMessage response;
                var httpRequest = new HttpRequestMessage(HttpMethod.Post, new Uri(BASE_ADDRESS + "/oauth2/userinfo"));
                // This runs before the try, so a missing "access_token" key raises
                // KeyNotFoundException to the caller instead of returning false.
                httpRequest.Headers.Add("Authorization", "Bearer " + _accessObject["access_token"]);

                httpClient.Timeout = TimeSpan.FromMinutes(1);

                try
                {
                    response = await httpClient.SendAsync(httpRequest);

                    if (response.StatusCode != System.Net.HttpStatusCode.OK)
                    {
                        _mitaroLogger.Error(response.StatusCode.ToString(), null);
                        return false;
                    }

                    string responseText = await response.Content.ReadAsStringAsync();
                    // A body that is not a flat JSON object of strings throws, and the catch
                    // returns false.
                    Dictionary<string, string> _resultObject = JsonConvert.DeserializeObject<Dictionary<string, string>>(responseText);
                    return true;
                }
                catch (Exception ex)
                {
                    _mitaroLogger.Error(ex.Message, ex);
                    return false;
                }
            }
        }

        //hinzugefügt für Fortführung des nonRedirect-Logins
        public async System.Threading.Tasks.Task<bool> ValidateAsync()
        {
            using (var handler = new NativeMessageHandler())
            using (var httpClient = new HttpClient())
            {
                // The token goes both in the iPlanetDirectoryPro cookie and in the URL path below.
                httpClient.DefaultRequestHeaders.Add("Cookie", "iPlanetDirectoryPro="+this.Token);
                httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue(HEADERPARAM_CONTENT_TYPE));
                httpClient.Timeout = TimeSpan.FromMinutes(1);

                try
                {

                    // Checks the session named in the path; the result is the server's "valid"
                    // flag.
                    HttpResponseMessage response = await httpClient.PostAsync(BASE_ADDRESS  +"/json/sessions/" + this.Token + "?_action=validate", null);

                    if (response.StatusCode != System.Net.HttpStatusCode.OK)
                    {
                        _mitaroLogger.Error(response.StatusCode.ToString(), null);
                        return false;
                    }
                    string responseText = await response.Content.ReadAsStringAsync();
                    // If "valid" is absent, casting the null token to bool throws, and the method
                    // returns false.
                    return (bool)JObject.Parse(responseText)["valid"];
                }
                catch (Exception ex)
                {
                    _mitaroLogger.Error(ex.Message, ex);
                    return false;
                }
            }
        }

        /// <summary>
        /// Returns the session's "maxtime" value, or -1 on any failure, so callers can tell failure
        /// from a real time value.
        /// </summary>
        public async Task<long> GetTimeLeft()
        {
            using (var handler = new NativeMessageHandler())
            using (var httpClient = new HttpClient())
            {
                // Here the token is a header named iPlanetDirectoryPro and a tokenId query value,
                // not a cookie. The stored credentials go along as the two username and password
                // headers.
                httpClient.DefaultRequestHeaders.Add("iPlanetDirectoryPro", this.Token);
                httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue(HEADERPARAM_CONTENT_TYPE));
                httpClient.DefaultRequestHeaders.Add(HEADERPARAM_USERNAME, this._benutzername);
                httpClient.DefaultRequestHeaders.Add(HEADERPARAM_PASSWORD, this._passwort);
                httpClient.Timeout = TimeSpan.FromMinutes(1);

                try
                {

                    HttpResponseMessage response = await httpClient.PostAsync(BASE_ADDRESS + "/json/sessions/?_action=getTimeLeft&tokenId=" + this.Token, null);

                    if (response.StatusCode != System.Net.HttpStatusCode.OK)
                    {
                        _mitaroLogger.Error(response.StatusCode.ToString(), null);
                        return -1;
                    }
                    string responseText = await response.Content.ReadAsStringAsync();
                    // A missing or non-numeric "maxtime" throws, and the catch returns -1.
                    return (long)JObject.Parse(responseText)["maxtime"];
                }
                catch (Exception ex)
                {
                    _mitaroLogger.Error(ex.Message, ex);
                    return -1;
                }
            }
        }


        /// <summary>
        /// Sends isActive with refresh=true for the current token. Success needs a 200 reply whose
        /// "maxtime" can be read as a long; that value is not returned.
        /// </summary>
        public async Task<bool> RefreshPlanetCookie()
        {
            using (var handler = new NativeMessageHandler())
            using (var httpClient = new HttpClient())
            {
                httpClient.DefaultRequestHeaders.Add("iPlanetDirectoryPro", this.Token);
                httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue(HEADERPARAM_CONTENT_TYPE));
                httpClient.DefaultRequestHeaders.Add(HEADERPARAM_USERNAME, this._benutzername);
                httpClient.DefaultRequestHeaders.Add(HEADERPARAM_PASSWORD, this._passwort);
                httpClient.Timeout = TimeSpan.FromMinutes(1);

                try
                {

                    // The query carries the token as tokenId, the same way GetTimeLeft does.
                    HttpResponseMessage response = await httpClient.PostAsync(BASE_ADDRESS + "/json/sessions/?_action=isActive&refresh=true&tokenId=" + this.Token, null);

                    if (response.StatusCode != System.Net.HttpStatusCode.OK)
                    {
                        _mitaroLogger.Error(response.StatusCode.ToString(), null);
                        return false;
                    }
                    string responseText = await response.Content.ReadAsStringAsync();
                    var tmpTimeLeft = (long)JObject.Parse(responseText)["maxtime"];
                    return true;
                }
                catch (Exception ex)
                {
                    _mitaroLogger.Error(ex.Message, ex);
                    return false;
                }
            }
        }

        /// <summary>
        /// Splits id_token on '.' into header, payload and signature, turns each from Base64url
        /// into standard Base64 and decodes it. Nothing is kept, so callers only see whether it
        /// throws: a missing key, fewer than three parts or invalid Base64 raises an exception that
        /// AccessTokenAsync catches.
        /// </summary>
        void parseIdToken()
        {
            string header = (_accessObject["id_token"]).Split('.')[0];
            string payload = (_accessObject["id_token"]).Split('.')[1];

            string rawPayload = (_accessObject["id_token"]).Split('.')[1];
            // Base64url uses '-' and '_' where standard Base64 has '+' and '/';
            // Convert.FromBase64String accepts only the latter.
            rawPayload = rawPayload.Replace('-', '+').Replace('_', '/');
            //Needed, because OpenAM id_token creates Strings in Base64String with missing trailing '='. accesstoken uses Base64URLEncoding
            string paddedPayload = rawPayload.PadRight(rawPayload.Length + (4 - rawPayload.Length % 4) % 4, '=');

            // Padding rounds the length up to a multiple of 4. A length of 10 gives (4 - 10 % 4) %
            // 4 = 2 added '=' to reach 12. A length of 8 gives (4 - 0) % 4 = 0, so nothing is
            // added.
            string rawSignature = (_accessObject["id_token"]).Split('.')[2];
            rawSignature = rawSignature.Replace('-', '+').Replace('_', '/');
            //Needed, because OpenAM id_token creates Strings in Base64String with missing trailing '='. accesstoken uses Base64URLEncoding?
            string paddedSignature = rawSignature.PadRight(rawSignature.Length + (4 - rawSignature.Length % 4) % 4, '=');

            string rawHeader = (_accessObject["id_token"]).Split('.')[0];
            rawHeader = rawHeader.Replace('-', '+').Replace('_', '/');
            //Needed, because OpenAM id_token creates Strings in Base64String with missing trailing '='. accesstoken uses Base64URLEncoding?
            string paddedHeader = rawHeader.PadRight(rawHeader.Length + (4 - rawHeader.Length % 4) % 4, '=');

            var plaintextBytesHeader = Encoding.UTF8.GetString(Convert.FromBase64String(paddedHeader));
            var plaintextBytesPayload = Encoding.UTF8.GetString(Convert.FromBase64String(paddedPayload));
            // UTF8.GetString does not throw on invalid byte sequences, so the binary signature
            // decodes too; only FromBase64String can fail in these three lines.
            var plaintextBytesSignature = Encoding.UTF8.GetString(Convert.FromBase64String(paddedSignature));
        }
        /// <summary>
        /// Sends a refresh_token grant with the same Basic client credentials as AccessTokenAsync.
        /// It returns true on 200 with a JSON body, but the tokens in that reply are not stored.
        /// </summary>
        public async Task<bool> RefreshTokenAsync(string refreshToken)
        {
            HttpResponseMessage response = null;
            string clientId = "CLIENT_ID_PLACEHOLDER";
            string byteString = "CLIENT_SECRET_PLACEHOLDER";
            string cacheControl = "no-cache";
            string mediaType = "application/x-www-form-urlencoded";

            using (var handler = new NativeMessageHandler() { UseCookies = true, AllowAutoRedirect = false })
            using (var httpClient = new HttpClient(handler))
            {
                httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                httpClient.Timeout = TimeSpan.FromMinutes(1);
                //Token erneuern

                var httpRequest = new HttpRequestMessage(HttpMethod.Post, BASE_ADDRESS + "/oauth2/access_token");
                httpRequest.Headers.Add("Cache-Control", cacheControl);

                byte[] infoByte = new System.Text.UTF8Encoding().GetBytes(clientId + ":" + byteString);
                httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(infoByte));

                // The refresh token is added unescaped and used as the format string itself. A '{'
                // or '}' in it makes string.Format throw here, before the try, so the exception
                // reaches the caller.
                string postData = string.Format("grant_type=refresh_token&refresh_token=" + refreshToken);
                httpRequest.Content = new StringContent(postData, Encoding.UTF8, mediaType);
                httpRequest.Content.Headers.ContentLength = postData.Length;

                try
                {
                    response = await httpClient.SendAsync(httpRequest);

                    if (response.StatusCode != HttpStatusCode.OK)
                    {
                        _mitaroLogger.Error(response.StatusCode.ToString(), null);
                        return false;
                    }

                    var responseString = await response.Content.ReadAsStringAsync();
                    // Parsing only checks that the reply is JSON; a non-JSON body throws and gives
                    // false.
                    JObject contentJson = JObject.Parse(responseString);

                    return true;
                }
                catch (Exception ex)
                {
                    _mitaroLogger.Error(ex.Message, ex);
                    if (response != null)
                        response.Dispose();
                    return false;
                }
            }
        }
        /// <summary>
        /// Returns null when the body holds no session tokenId, e.g. only an authId with further
        /// callbacks; AuthenticateAsync treats null as "no token received".
        /// </summary>
        string ParseHttpResponse(string json)
        {
            // The check is a plain substring match on the raw text, not a JSON key lookup.
            if (json.Contains("tokenId"))
            {
                // Deserialized into TokenResultShort, and its TokenId becomes the return value.
                var result = JsonConvert.DeserializeObject<TokenResultShort>(json);
                return result.TokenId;
            }
            return null;
        }
        /// <summary>
        /// Returns the same value as the Token property; IdentityAsync builds its query through it.
        /// </summary>
        public string GetToken()
        {
            return Token;
        }
        /// <summary>
        /// Reads the "key=value" lines of the identity reply, skipping the first line. When a line
        /// is exactly "userdetails.attribute.name=uid", the value part of the following line is
        /// stored under "uid". Example: "userdetails.attribute.name=uid" followed by
        /// "userdetails.attribute.value=abc" gives uid = abc.
        /// </summary>
        void ContentIniToDictionary(string content)
        {
            // Lines are split on '\n' only. With CRLF endings the name reads "uid\r" and does not
            // match.
            string[] splitString = content.Split('\n');

            Dictionary<string, string> wert = new Dictionary<string, string>();
            for (int i = 1; i < splitString.Length; i++)
            {
                // Split('=') cuts a value at its first '=', so only the text before a second '='
                // is kept.
                string[] buffer = splitString[i].Split('=');
                if (buffer[0].Equals("userdetails.attribute.name") && buffer[1].Equals("uid"))
                {
                    // If the matching line is the last one, i + 1 is out of range and the call
                    // throws. A second uid match makes Add throw on the duplicate key.
                    // IdentityAsync catches both.
                    string[] a = splitString[i + 1].Split('=');
                    wert.Add(buffer[1], a[1]);
                }

            }

            // If there was no match this is an empty dictionary, and IdentityAsync's "uid" lookup
            // then throws.
            _attributes = wert;
        }
        /// <summary>
        /// Asks the server to log out the session named in the iPlanetDirectoryPro header and
        /// returns true on 200. Token and the stored credentials stay set afterwards.
        /// </summary>
        public async Task<bool> LogoutAsync()
        {
            using (var handler = new NativeMessageHandler())
            using (var httpClient = new HttpClient())
            {
                httpClient.DefaultRequestHeaders.Add("iPlanetDirectoryPro", this.Token);
                httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue(HEADERPARAM_CONTENT_TYPE));
                httpClient.Timeout = TimeSpan.FromMinutes(1);

                try
                {

                    // Unlike ValidateAsync, this call carries the token only in the header, not in
                    // the URL.
                    HttpResponseMessage response = await httpClient.PostAsync(BASE_ADDRESS + "/json/sessions/?_action=logout", null);

                    if (response.StatusCode != System.Net.HttpStatusCode.OK)
                    {
                        _mitaroLogger.Error(response.StatusCode.ToString(), null);
                        return false;
                    }
                    string responseText = await response.Content.ReadAsStringAsync();
                    return true;
                }
                catch (Exception ex)
                {
                    _mitaroLogger.Error(ex.Message, ex);
                    return false;
                }
            }
        }
    }
}
