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
        private static string U
        {
            get
            {
                string url = Environment.GetEnvironmentVariable("ONE_SERVER_URL");
                return (string.IsNullOrWhiteSpace(url) ? "http://127.0.0.1:5080" : url.Trim()).TrimEnd('/');
            }
        }

        private static string W
        {
            get
            {
                string url = U;
                return url.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? "ws" + url.Substring("http".Length) : url;
            }
        }
        #endregion

        public static string AUTHENTICATION_BASE_ADDRESS => U + "/sso";
        public static string CHAT_BASE_ADDRESS => U + "/chat-api";
        public static string URL_CURRENTUSER => U + "/chat-api/currentuser";
        public static string URL_USERS => U + "/chat-api/users";
        public static string URL_CUSTOMFIELDS => U + "/chat-api/customfields";
        public static string URL_FILEUPLOAD => U + "/chat-api/fileupload";
        public static string URL_PING => U + "/chat-api/ping";
        public static string URL_PUSHNOTIFICATION_TOKEN_REGISTER => U + "/chat-api/pushnotification/register";
        public static string URL_NOTIFICATION_DELETE => U + "/chat-api/notifications/";
        public static string URL_INVITE => U + "/chat-api/invite";
        public static string CAREPLAN_SERVER => U + "/careplan";
        public static string DATENBANK_SERVER => U + "/datenbank";
        public static string WIDGET_BASE_ADDRESS => U + "/widget-api/";
        public static string WIDGET_URL => U + "/widget-api/dashboard/order";
        public static string URL_NEWS => U + "/widget-api/news";
        public static string WSURL => W + "/chat-ws";
        public static string NWSURL => W + "/notification-ws";
        public static string APPID => "one";
    }
}
