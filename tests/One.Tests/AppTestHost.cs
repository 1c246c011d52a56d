using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text;
using System.Reflection;
using System.Threading;
using Microsoft.AspNetCore.Builder;
using Newtonsoft.Json.Linq;
using One.Host;
using One.Server;
using Xunit;

// The app, the host's platform and the toolkit's locator are process-wide, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace One.Tests
{
    /// <summary>
    /// A phone with the app, started as the host starts it, against the server stand-in on a free
    /// loopback port; each test gets its own app data folder unless it restarts the same phone.
    /// </summary>
    public sealed class AppTestHost : IDisposable
    {
        public HostPlatform Host { get; private set; }
        public WebApplication Server { get; private set; }
        public string AppData { get; }
        private bool _gestartet;

        private AppTestHost(string appData, WebApplication server)
        {
            AppData = appData;
            Server = server;
        }

        public static AppTestHost Start(bool withServer = true)
        {
            string appData = Path.Combine(Path.GetTempPath(), "one-test-" + Guid.NewGuid().ToString("N"));
            WebApplication server = null;
            if (withServer)
            {
                server = ServerHost.Start("http://127.0.0.1:0");
                Environment.SetEnvironmentVariable("ONE_SERVER_URL", server.Urls.First());
            }
            else
            {
                // Nothing listens on this port: the app meets no server.
                Environment.SetEnvironmentVariable("ONE_SERVER_URL", "http://127.0.0.1:9");
            }
            var test = new AppTestHost(appData, server);
            test.StartApp();
            return test;
        }

        /// <summary>
        /// Starts the app anew on the same phone and app data, as a fresh process would: the app's
        /// static caches are emptied first.
        /// </summary>
        public void StartApp()
        {
            AppBeenden();
            // A fresh process has no subscribers yet: the apps started before must not hear the
            // connectivity changes and messages of this one.
            typeof(Plugin.Connectivity.ConnectivityImplementation).GetField("ConnectivityChanged", BindingFlags.Instance | BindingFlags.NonPublic)
                .SetValue(Plugin.Connectivity.CrossConnectivity.Current, null);
            typeof(Xamarin.Forms.MessagingCenter).GetMethod("ClearSubscribers", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, null);
            Environment.SetEnvironmentVariable("ONE_APPDATA", AppData);
            foreach (Type type in typeof(App).Assembly.GetTypes().Where(t => t.Namespace == "One"))
            {
                FieldInfo cache = type.GetField("_instance", BindingFlags.Static | BindingFlags.NonPublic);
                if (cache != null && !cache.IsInitOnly)
                {
                    cache.SetValue(null, null);
                }
            }
            App._skipLogin = false;
            // VersionTracking decides once per process: the first start on this app data is the first launch ever, a restart is not.
            Xamarin.Essentials.VersionTracking.IsFirstLaunchEver = !_gestartet;
            _gestartet = true;
            Host = HostPlatform.Start();
            Host.WaitIdle();
        }

        public string Screen => Host.Invoke(() => Host.Screen.Render());

        /// <summary>Does one touch, as the host's commands do, and waits until the app is idle.</summary>
        public void Do(string command)
        {
            string fehler = Host.Invoke(() => Host.Screen.Execute(command));
            Assert.True(string.IsNullOrEmpty(fehler), command + ": " + fehler + "\n" + Screen);
            Host.WaitIdle();
        }

        /// <summary>Waits until the screen shows the text; replies over the websockets may come late.</summary>
        public void WaitFor(string text, int seconds = 15)
        {
            DateTime ende = DateTime.Now.AddSeconds(seconds);
            while (!Screen.Contains(text))
            {
                Assert.True(DateTime.Now < ende, "not shown: " + text + "\n" + Screen);
                Thread.Sleep(100);
                Host.WaitIdle();
            }
        }

        /// <summary>The app's text for a resource key.</summary>
        public static string Text(string key)
        {
            return new System.Resources.ResourceManager("One.AppResources", typeof(App).Assembly).GetString(key);
        }

        /// <summary>Signs a user on at the server with the app's two-step exchange; the session token.</summary>
        public string Token(string user, string password)
        {
            using (var http = new HttpClient())
            {
                string url = Server.Urls.First() + "/sso/json/authenticate";
                JObject anfrage = JObject.Parse(http.PostAsync(url, new StringContent("")).Result.Content.ReadAsStringAsync().Result);
                anfrage["callbacks"][0]["input"][0]["value"] = user;
                anfrage["callbacks"][1]["input"][0]["value"] = password;
                string antwort = http.PostAsync(url, new StringContent(anfrage.ToString(), Encoding.UTF8, "application/json")).Result.Content.ReadAsStringAsync().Result;
                return (string)JObject.Parse(antwort)["tokenId"];
            }
        }

        /// <summary>Another user's phone: that user's websocket at the path (/chat-ws, /notification-ws).</summary>
        public ClientWebSocket Socket(string path, string user, string password)
        {
            var socket = new ClientWebSocket();
            socket.Options.SetRequestHeader("Cookie", "iPlanetDirectoryPro=" + Token(user, password));
            socket.ConnectAsync(new Uri(Server.Urls.First().Replace("http", "ws") + path), CancellationToken.None).Wait();
            return socket;
        }

        public void Login(string user, string password)
        {
            Do("type entryBenutzername " + user);
            Do("type entryPasswort " + password);
            Do("tap anmelden");
            WaitFor("AppTabbedPage");
        }

        /// <summary>
        /// The app's process ends, which drops its connections: the old app's websockets close. Its
        /// chat socket's timed reconnects would end with the process too; here they go on, so they
        /// are marked as past the first failed connect, which would send the next app to a new dashboard.
        /// </summary>
        public void AppBeenden()
        {
            if (Host == null)
            {
                return;
            }
            var chatSocket = (IWebsocketManager)Host.App.Container.Resolve(typeof(IWebsocketManager));
            typeof(One.Shared.WebsocketManager).GetField("_isAlreadyNavigatedToDashboard", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(chatSocket, true);
            try
            {
                chatSocket.close();
                ((INotificationWebsocketManager)Host.App.Container.Resolve(typeof(INotificationWebsocketManager))).close();
            }
            catch (NullReferenceException)
            {
                // The chat websocket was never connected.
            }
            Host.Dispose();
            Host = null;
        }

        public void Dispose()
        {
            // The server closes the websockets first, so the app does not try to reconnect.
            Server?.StopAsync().Wait();
            AppBeenden();
            try
            {
                Directory.Delete(AppData, true);
            }
            catch (IOException)
            {
            }
        }
    }
}
