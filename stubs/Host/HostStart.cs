// Stands in for MainActivity (One.Droid/MainActivity.cs): OnCreate creates the app with the platform's
// registrations, tells it the screen size and loads it; OnBackPressed asks App.CanGoBack first.
using One.Droid;

namespace One.Host
{
    public sealed partial class HostPlatform
    {
        /// <summary>The app started by Start().</summary>
        public App App => Application as App;

        /// <summary>
        /// Starts the phone with the app, as the launcher opens it: Forms.Init, new App(new HostInitializer()),
        /// the chat of a tapped push notification (0: none), the screen size, LoadApplication, then the app's start.
        /// </summary>
        public static HostPlatform Start(long pushChatId = 0)
        {
            HostPlatform host = Start(() =>
            {
                // On Android nothing registers the keyboard helper with DependencyService, so the app's call
                // finds none; here the stand-in is there, and hiding does nothing either way.
                Xamarin.Forms.DependencyService.Register<IKeyboardHelper, KeyboardHelper>();
                var app = new App(new HostInitializer());
                IPushNotificationManager pushNotificationManager = PushNotificationManager.Instance;
                // A chat id of 0 means the app was not opened from a notification.
                pushNotificationManager.PushNotificationChatId = pushChatId;
                One.App.ScreenWidth = DefaultScreenWidth;
                One.App.ScreenHeight = DefaultScreenHeight;
                return app;
            });
            host.CanGoBack = () => host.App.CanGoBack();
            return host;
        }
    }
}
