// Stands in for the Mitaro3Toolkit library: ServerManager and ServerEnm, written from the app's calls.
using System;

namespace Mitaro3Toolkit
{
    public enum ServerEnm
    {
        L27
    }

    /// <summary>
    /// Every address is built live from the environment variable ONE_SERVER_URL
    /// (default http://127.0.0.1:5080); the websocket addresses use ws/wss instead of http/https.
    /// The URLs are the same for every Server value.
    /// </summary>
    public static class ServerManager
    {
        public static ServerEnm Server { get; set; }

        #region Basis
        private static string BaseUrl
        {
            get
            {
                string url = Environment.GetEnvironmentVariable("ONE_SERVER_URL");
                return (string.IsNullOrWhiteSpace(url) ? "http://127.0.0.1:5080" : url.Trim()).TrimEnd('/');
            }
        }

        private static string WebsocketBaseUrl
        {
            get
            {
                string url = BaseUrl;
                return url.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? "ws" + url.Substring("http".Length) : url;
            }
        }
        #endregion

        public static string AUTHENTICATION_BASE_ADDRESS => BaseUrl + "/sso";
        public static string CHAT_BASE_ADDRESS => BaseUrl + "/chat-api";
        public static string URL_CURRENTUSER => BaseUrl + "/chat-api/currentuser";
        public static string URL_USERS => BaseUrl + "/chat-api/users";
        public static string URL_CUSTOMFIELDS => BaseUrl + "/chat-api/customfields";
        public static string URL_FILEUPLOAD => BaseUrl + "/chat-api/fileupload";
        public static string URL_PING => BaseUrl + "/chat-api/ping";
        public static string URL_PUSHNOTIFICATION_TOKEN_REGISTER => BaseUrl + "/chat-api/pushnotification/register";
        public static string URL_NOTIFICATION_DELETE => BaseUrl + "/chat-api/notifications/";
        public static string URL_INVITE => BaseUrl + "/chat-api/invite";
        public static string CAREPLAN_SERVER => BaseUrl + "/careplan";
        public static string DATENBANK_SERVER => BaseUrl + "/datenbank";
        public static string WIDGET_BASE_ADDRESS => BaseUrl + "/widget-api/";
        public static string WIDGET_URL => BaseUrl + "/widget-api/dashboard/order";
        public static string URL_NEWS => BaseUrl + "/widget-api/news";
        public static string WSURL => WebsocketBaseUrl + "/chat-ws";
        public static string NWSURL => WebsocketBaseUrl + "/notification-ws";
        public static string APPID => "one";
    }
}
