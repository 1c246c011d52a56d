/*
 * Hosts the Xamarin.Forms app on Android in a portrait-only activity. OnCreate reads a chat id
 * from a notification intent, initializes Forms and its renderer plugins, then builds App with
 * DroidInitializer and loads it. DroidInitializer registers the platform services as Prism
 * singletons. The activity hides the current focus from touch dispatch while an Editor is focused.
 * Back presses send the task to the home screen when the app cannot go back.
 */
using System;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Mitaro3Toolkit;
using Mitaro3Toolkit.Droid;
using Prism;
using Prism.Ioc;
using System.Diagnostics;
using System.Security.Cryptography;
using CarouselView.FormsPlugin.Android;
using FFImageLoading.Forms.Platform;
using ImageCircle.Forms.Plugin.Droid;
using Newtonsoft.Json;
using One.Shared;
using Plugin.CurrentActivity;
using Plugin.Permissions;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using ContextExtensions = Xamarin.Forms.Platform.Android.ContextExtensions;

namespace One.Droid
{
    /// <summary>
    /// Handling orientation and screen-size changes itself keeps Android from recreating the
    /// activity on rotation. AdjustPan pans the window when the soft keyboard opens.
    /// </summary>
    [Activity(Label = "One", Icon = "@drawable/icon", ConfigurationChanges = Android.Content.PM.ConfigChanges.Orientation | Android.Content.PM.ConfigChanges.ScreenSize, ScreenOrientation = Android.Content.PM.ScreenOrientation.Portrait, WindowSoftInputMode = SoftInput.AdjustPan)]
    public class MainActivity : FormsAppCompatActivity
    {
        /// <summary>
        /// True only while base.DispatchTouchEvent runs and an EditorRenderer child holds focus.
        /// </summary>
        private bool _lieAboutCurrentFocus;
        
        private App App { get; set; }

        public override bool DispatchTouchEvent(MotionEvent ev)
        {
            Android.Views.View v = CurrentFocus;
            // Checked before dispatch so that code reading CurrentFocus during this touch sees
            // null. The flag is cleared right after, or CurrentFocus would keep reporting null.
            _lieAboutCurrentFocus = v != null && v.Parent is EditorRenderer;

            var result = base.DispatchTouchEvent(ev);
            _lieAboutCurrentFocus = false;
            return result;
        }

        public override Android.Views.View CurrentFocus => _lieAboutCurrentFocus ? null : base.CurrentFocus;

        protected override void OnCreate(Bundle bundle)
        {
            long chatId = 0;
            AppDomain.CurrentDomain.UnhandledException += DefaultExceptionHandler;

            // Set before base.OnCreate, which creates the toolbar and tab layouts from these
            // resources.
            ToolbarResource = Resource.Layout.toolbar;
            TabLayoutResource = Resource.Layout.tabs;
            
            base.OnCreate(bundle);

            string notificationId = "";
            // chatId stays 0 unless a notification intent carries one. A missing bundle also
            // resets it to 0 and is logged.
            if (!string.IsNullOrEmpty(Intent.Action) && Intent.Action.Equals("ACTION_NOTIFICATION"))
            {
                try
                {
                    var extras = Intent.Extras;
                    var value = extras.GetBundle("BUNDLE_EXTRA_GCM");
                    chatId = value.GetLong("BUNDLE_EXTRA_GCM_CHATID", 0);
                    notificationId = value.GetString("BUNDLE_EXTRA_GCM_NOTIFICATIONID");
                }
                catch (Exception ex)
                {
                    chatId = 0;
                    MitaroLogging.Instance.Error(ex.Message, ex);
                }
            }
            
            // Experimental flags take effect only when set before Forms.Init.
            Forms.SetFlags(new string[] { "CollectionView_Experimental" });
            Forms.SetFlags(new [] { "CarouselView_Experimental" });
            Xamarin.Forms.Forms.Init(this, bundle);

            CarouselViewRenderer.Init();
            CachedImageRenderer.Init(false);

            SupportActionBar.SetHomeAsUpIndicator(Resources.GetDrawable(Resource.Drawable.ic_menu_menu));
            ImageCircleRenderer.Init();
            App = new App(new DroidInitializer());
            IPushNotificationManager pushNotificationManager = PushNotificationManager.Instance;
            pushNotificationManager.PushNotificationChatId = chatId;
            // Converts pixels to density-independent units. For example, 1080 px at density 2.75
            // gives 392.7, which the int cast truncates to 392.
            One.App.ScreenWidth = (int)(Resources.DisplayMetrics.WidthPixels / Resources.DisplayMetrics.Density);
            One.App.ScreenHeight = (int)(Resources.DisplayMetrics.HeightPixels / Resources.DisplayMetrics.Density);
            
            var myAes = new AesCryptoServiceProvider();
            LoadApplication(App);  
        }

        private async void deleteNotificationInWeb(string notificationId)
        {
            if (!string.IsNullOrEmpty(notificationId))
            {
                var ChatRestful = DependencyServiceManager.DependencyService.Get<IChatRestful>();
                bool result = await ChatRestful.DeleteNotification(notificationId);
            }
        }

        public override bool OnCreateOptionsMenu(Android.Views.IMenu menu)
        {
            return base.OnCreateOptionsMenu(menu);
        }

        public override void OnBackPressed()
        {
            // When App has no page to go back to, the home screen is started instead of calling
            // base, so the activity moves to the background rather than finishing.
            if (App.CanGoBack())
            {
                base.OnBackPressed();
            }
            else
            {
                var i = new Intent();
                i.SetAction(Intent.ActionMain);
                i.AddCategory(Intent.CategoryHome);
                StartActivity(i);
            }
        }

        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Android.Content.PM.Permission[] grantResults)
        {
            PermissionsImplementation.Current.OnRequestPermissionsResult(requestCode, permissions, grantResults);
        }

        /// <summary>
        /// Wraps the unhandled exception object as the inner exception so the log keeps it.
        /// </summary>
        static void DefaultExceptionHandler(object sender, UnhandledExceptionEventArgs unhandledExceptionEventArgs)
        {
            Exception innerException = new Exception("DefaultException", unhandledExceptionEventArgs.ExceptionObject as Exception);
            MitaroLogging.Instance.Error(innerException.Message, innerException);
        }


    }

    /// <summary>
    /// Passed to App's constructor; each registration maps a shared interface to its Android
    /// implementation as a single instance.
    /// </summary>
    public class DroidInitializer : IPlatformInitializer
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
        }
    }
}
