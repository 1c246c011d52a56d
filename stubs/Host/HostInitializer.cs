// Stands in for One.Droid.DroidInitializer (One.Droid/MainActivity.cs): the platform registrations the
// Android host hands to the app, with the host's stand-ins where the Android classes can't run here.
using Mitaro3Toolkit;
using One.Droid;
using One.Shared;
using Prism;
using Prism.Ioc;

namespace One.Host
{
    /// <summary>
    /// Every service is registered as a singleton, so the whole app shares one instance of each.
    /// </summary>
    public class HostInitializer : IPlatformInitializer
    {
        public void RegisterTypes(IContainerRegistry containerRegistry)
        {
            containerRegistry.RegisterSingleton<INotificationWebsocketManager, NotificationWebsocketManager>();
            containerRegistry.RegisterSingleton<ISetting, Setting>();
            containerRegistry.RegisterSingleton<IAccountInformation, AccountInformation>();
            containerRegistry.RegisterSingleton<IDependencyService, DependencyServiceWrapper>();
            containerRegistry.RegisterSingleton<IWebsocketManager, WebsocketManager>();
            containerRegistry.RegisterSingleton<IChatRestful, ChatRestful>();
            containerRegistry.RegisterSingleton<IWidgetRestful, WidgetRestful>();
            containerRegistry.RegisterSingleton<IPlayAudio, PlayAudio>();
            containerRegistry.RegisterSingleton<ICookieService, CookieService>();
            containerRegistry.RegisterSingleton<ISqliteHelper, SqliteDbHelper>();
            // MainPageViewModel asks the locator for the push registration after login.
            containerRegistry.RegisterSingleton<IPushNotifications, PushNotifications>();
        }
    }
}
