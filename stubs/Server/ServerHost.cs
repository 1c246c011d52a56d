// Stand-in for the servers the app talks to (sign-on, chat REST and websocket, widget/news REST,
// notification websocket), all in one ASP.NET Core program on the address the app's
// ONE_SERVER_URL names. This file builds and starts it; tests call ServerHost.Start in-process.
using System;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace One.Server
{
    public static class ServerHost
    {
        /// <summary>
        /// Builds the server for <paramref name="url"/> (e.g. http://127.0.0.1:5080; port 0 picks a
        /// free one, see app.Urls), seeds its state from <paramref name="dataFile"/> (data.json
        /// beside this assembly when null), starts it without blocking and returns it. Stop it
        /// with StopAsync/DisposeAsync; open websockets are then closed cleanly.
        /// </summary>
        public static WebApplication Start(string url, string dataFile = null)
        {
            var builder = WebApplication.CreateBuilder(new WebApplicationOptions { ContentRootPath = AppContext.BaseDirectory });
            builder.WebHost.UseUrls(url);
            builder.Logging.ClearProviders();
            builder.Logging.AddSimpleConsole(o => o.SingleLine = true);
            builder.Logging.SetMinimumLevel(LogLevel.Warning);
            builder.Services.Configure<HostOptions>(o => o.ShutdownTimeout = TimeSpan.FromSeconds(5));
            builder.Services.AddSingleton(Zustand.Laden(dataFile));
            builder.Services.AddSingleton<NotificationSocket>();
            builder.Services.AddSingleton<ChatSocket>();

            WebApplication app = builder.Build();

            // The app builds some widget URLs as base + "/dashboard…" on a base that already ends
            // in "/", so "//" in a path counts as "/".
            app.Use((context, next) =>
            {
                string pfad = context.Request.Path.Value;
                if (pfad != null && pfad.Contains("//"))
                {
                    context.Request.Path = new PathString(Regex.Replace(pfad, "/{2,}", "/"));
                }
                return next(context);
            });
            app.UseWebSockets(new WebSocketOptions { KeepAliveInterval = TimeSpan.FromSeconds(30) });
            app.UseRouting();

            RestEndpoints.Abbilden(app);
            ChatSocket chatSocket = app.Services.GetRequiredService<ChatSocket>();
            NotificationSocket notificationSocket = app.Services.GetRequiredService<NotificationSocket>();
            app.Map("/chat-ws", (HttpContext c) => chatSocket.Annehmen(c));
            app.Map("/notification-ws", (HttpContext c) => notificationSocket.Annehmen(c));

            app.Lifetime.ApplicationStopping.Register(() =>
            {
                chatSocket.AlleSchliessen();
                notificationSocket.AlleSchliessen();
            });

            app.StartAsync().GetAwaiter().GetResult();
            return app;
        }
    }
}
