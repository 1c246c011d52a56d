/*
 * Acts as the Prism application. It registers the services and pages in the container, opens
 * MainPage at start, and on each resume decides whether to send the user back to MainPage. That
 * decision uses the stored login preference, the last login date and how long the app slept.
 * OnSleep records the sleep time and blocks websocket sends, and OnResume lifts the block. A
 * one-shot "Login" message enables the connectivity handler. After that, the first reconnect sends
 * "FirstConnect", and later reconnects restart both websocket managers before offline messages are
 * sent. CanGoBack reports whether the top modal page is below its root.
 */
using One.ViewModels;
using One.Views;
using Prism;
using Prism.DryIoc;
using Prism.Ioc;
using Prism.Navigation;
using Prism.Logging;
using Plugin.Connectivity;
using Plugin.Connectivity.Abstractions;
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Mitaro3Toolkit;
using System.Linq;
using Xamarin.Essentials;
using FFImageLoading.Forms;
using FFImageLoading;
using FFImageLoading.Transformations;

namespace One
{
    public partial class App : PrismApplication
    {
        
        /// <summary>
        /// Added with a null value when INTRANET_CHANGED navigates to MainPage, so only the key is
        /// carried.
        /// </summary>
        public const string NAVPARAMKEY_LOGOUT = "NAVPARAMKEY_LOGOUT";
        
        /// <summary>
        /// Set to true by the first "Login" message and never reset in this class. Until then the
        /// connectivity handler ignores every event.
        /// </summary>
        bool _isLoggedIn = false;
        /// <summary>
        /// The first connected event after login sends "FirstConnect" instead of reconnecting the
        /// websockets, and then clears this flag.
        /// </summary>
        bool _isFirstConnect = true;

        string _guid;
        public string Guid
        {
            get { return _guid; }
            set
            {
                // An ordinal comparison with an early return means PropertyChanged is raised only
                // when the value really changes. Setting the same string twice raises it once.
                if (string.Equals(_guid, value, StringComparison.Ordinal))
                    return;

                _guid = value;
                OnPropertyChanged();
            }
        }
        
        /// <summary>
        /// OnResume reads this flag and clears it on both paths, so it can suppress the login
        /// navigation for at most one resume.
        /// </summary>
        public static bool _skipLogin = false;
        /// <summary>
        /// Holds DateTime.MinValue until the first OnSleep. A resume before any sleep therefore
        /// always counts as past the window.
        /// </summary>
        static DateTime _onSleepTime;

        public static int ScreenWidth;

        public static int ScreenHeight;

        /// <summary>
        /// Example: sleep at 10:00 and resume at 10:04 with _skipLogin set, and the login is
        /// skipped. Resume at 10:06 and it is not. The test is strict, so 10:05:00 exactly still
        /// skips.
        /// </summary>
        const double MINUTES_TO_LOGIN = 5;

        public App() : this(null) { }
        public App(IPlatformInitializer initializer = null) : base(initializer) 
        {
            // The handler only writes to the console. It cannot stop the process from terminating.
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
        }

        void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            Console.WriteLine(e.ExceptionObject);
        }

        protected override void OnResume()
        {
            base.OnResume();
            // Runs before any early return, so websocket sends are re-enabled on every resume.
            LogoutManager.Instance.PreventWebsocketSend = false;

            // The login preference is checked only when both the settings and the account
            // information are loaded. Otherwise control falls through to the page checks.
            if(Singletons.Instance.Setting != null && Singletons.Instance.AccountInformation != null)
            {
                LoginFrequencyEnm loginFrequencyEnm = Singletons.Instance.Setting.GetLoginPreference();
                // Only the date part is kept. CompareTo is exact, so the last login matches only
                // when it holds today's date with a zero time part.
                DateTime now = DateTime.Now.Date;
                DateTime lastLoginDate;
                try
                {
                    lastLoginDate = Singletons.Instance.AccountInformation.GetLastLoginDate();
                }
                catch(Exception)
                {
                    // If the last login date cannot be read, it is treated as unknown, so a daily
                    // login preference does not skip the login.
                    lastLoginDate = DateTime.MinValue;
                }
                

                // With TAEGLICH and a last login today, or with EINMAL on any date, resume leaves
                // the current page in place. A null preference falls through to the login
                // navigation.
                if (loginFrequencyEnm != null && ((loginFrequencyEnm.Key == LoginFrequencyEnm.TAEGLICH.Key && lastLoginDate.CompareTo(now) == 0) || (loginFrequencyEnm.Key == LoginFrequencyEnm.EINMAL.Key)))
                {
                    return;
                }
            }

            Page page = MainPage.Navigation.ModalStack.LastOrDefault();

            // With no modal page, or MainPage already on top, there is nothing to cover.
            // Navigating here would push MainPage onto itself.
            if (page == null || page is MainPage)
            {
                return;
            }

            //Should prevent login page from overlapping
            if (_skipLogin)
            {
                if (DateTime.Now > _onSleepTime.AddMinutes(MINUTES_TO_LOGIN))
                {
                    _skipLogin = false;
                }
                else
                {

                    _skipLogin = false;                    
                    return;
                }
            }
            NavigationParameters param = new NavigationParameters();
            // "LoginType" is added only when this is not a re-login. A re-login navigates with
            // empty parameters.
            if (!LogoutManager.Instance.IsReLogin)
            {
                param.Add("LoginType", "OnResume");
            }

            // The navigation is not awaited, so OnResume returns before MainPage is shown.
            NavigationService.NavigateAsync("MainPage", param);
        }

        protected override void OnSleep()
        {
            base.OnSleep();
            // Provides the start of the five-minute window that OnResume checks against
            // _skipLogin.
            _onSleepTime = DateTime.Now;
            // Websocket sends stay blocked from here until the next OnResume.
            LogoutManager.Instance.PreventWebsocketSend = true;
        }

        protected override void OnInitialized()
        {
            InitializeComponent();

            // The server is chosen first, before the toolkit is initialized and before any
            // navigation.
            ServerManager.Server = ServerEnm.L27;
            Toolkit.Init();
            CachedImage.FixedOnMeasureBehavior = true;
            Mitaro3Toolkit.CommonUtils.DependencyService = Mitaro3Toolkit.DependencyServiceManager.DependencyService.Get<IDependencyService>(); //Note: as iOS is running through the App before Navigating to the LoginPage (where IDependencyService is needed), this needs to be initialized here

            // Subscribing before the first navigation ensures that a "Login" message sent from
            // MainPageViewModel is received.
            SubscribeToMessagingCenter();

            NavigationService.NavigateAsync("MainPage");
        }

        void SubscribeToMessagingCenter()
        {
            MessagingCenter.Subscribe<MainPageViewModel>(this, "Login", delegate (MainPageViewModel sender)
            {
                _isLoggedIn = true;
                // The subscription removes itself after the first login. Later "Login" messages
                // are not handled by this class.
                MessagingCenter.Unsubscribe<MainPageViewModel>(this, "Login");
            });

            MessagingCenter.Subscribe<Application>(this, "INTRANET_CHANGED", delegate (Application sender)
            {
                // The navigation is posted to the main thread, so the handler works whatever
                // thread sends the message.
                Device.BeginInvokeOnMainThread(() =>
                {
                    NavigationParameters param = new NavigationParameters();
                    param.Add(NAVPARAMKEY_LOGOUT, null); //Fraglich ob Logout notwendig

                    NavigationService.NavigateAsync("MainPage", param, useModalNavigation: true);
                });

            });

            // The handler is never detached. It acts only when the device is connected and a login
            // has happened, and it always sends "RefreshRemoteUsers" first.
            CrossConnectivity.Current.ConnectivityChanged +=
            (object sender, ConnectivityChangedEventArgs args) => {
                if (args.IsConnected && _isLoggedIn)
                {
                    MessagingCenter.Send<App>(this, "RefreshRemoteUsers");

                    if(_isFirstConnect)
                    {
                        MessagingCenter.Send<App>(this, "FirstConnect");
                        _isFirstConnect = false;
                    }
                    else
                    {
                        // Both managers are resolved on each event rather than cached. They are
                        // reconnected before "SendOfflineMessages" is sent.
                        var _websocketManager = Mitaro3Toolkit.DependencyServiceManager.DependencyService.Get<IWebsocketManager>();
                        _websocketManager.reconnect();

                        var _notificationWebsocketManager = Mitaro3Toolkit.DependencyServiceManager.DependencyService.Get<INotificationWebsocketManager>();
                        _notificationWebsocketManager.reconnect();

                        MessagingCenter.Send<App>(this, "SendOfflineMessages");
                    }

                }
            };
        }

        protected override void RegisterTypes(IContainerRegistry containerRegistry)
        {
            // One logger for the whole app: the view models get it as ILoggerFacade and cast it
            // to MitaroLogger, the rest asks for IMitaroLogger.
            MitaroLogger logger = new MitaroLogger();
            containerRegistry.RegisterInstance<ILoggerFacade>(logger);
            containerRegistry.RegisterInstance<IMitaroLogger>(logger);
            containerRegistry.RegisterSingleton<IOneAuthentication, Mitaro3Toolkit.Shared.OneAuthentication>();

            // Each caller builds its own client (CreateClient..., then one request), so callers
            // running at the same time must not share one.
            containerRegistry.Register<IOneHttpClient, One.Shared.OneHttpClient>();
            // The One.X.Instance accessors resolve these, so each is one shared instance.
            containerRegistry.RegisterSingleton<ILogoutManager, One.Shared.LogoutManager>();
            containerRegistry.RegisterSingleton<IAuthenticationManager, One.Shared.AuthenticationManager>();
            containerRegistry.RegisterSingleton<IChatManager, One.Shared.ChatManager>();
            containerRegistry.RegisterSingleton<ICurrentUserManager, One.Shared.CurrentUserManager>();
            containerRegistry.RegisterSingleton<ICurrentUserinfoManager, One.Shared.CurrentUserinfoManager>();
            containerRegistry.RegisterSingleton<ICurrentWidgetManager, One.Shared.CurrentWidgetManager>();
            containerRegistry.RegisterSingleton<INotificationHelperManager, One.Shared.NotificationHelperManager>();
            containerRegistry.RegisterSingleton<INotificationListManager, One.Shared.NotificationListManager>();
            containerRegistry.RegisterSingleton<IPushNotificationManager, One.Shared.PushNotificationManager>();
            containerRegistry.RegisterSingleton<IUserinfoManager, One.Shared.UserinfoManager>();
            containerRegistry.RegisterSingleton<IWidgetListManager, One.Shared.WidgetListManager>();
            containerRegistry.RegisterSingleton<IWidgetUsageManager, One.Shared.WidgetUsageManager>();

            // Registering without a name uses the page type name as the key, which is the
            // "MainPage" string passed to NavigateAsync.
            containerRegistry.RegisterForNavigation<MainPage, MainPageViewModel>();
            containerRegistry.RegisterForNavigation<RegisterPage, RegisterPageViewModel>();
            containerRegistry.RegisterForNavigation<OneNavigationPage, OneNavigationPageViewModel>();
            containerRegistry.RegisterForNavigation<AppTabbedPage, AppTabbedPageViewModel>();
            containerRegistry.RegisterForNavigation<DashboardPage, DashboardPageViewModel>();
            containerRegistry.RegisterForNavigation<NewsPage, NewsPageViewModel>();
            containerRegistry.RegisterForNavigation<NewsDetailPage, NewsDetailPageViewModel>();
            containerRegistry.RegisterForNavigation<ChatsPhonePage, ChatsPhonePageViewModel>();
            containerRegistry.RegisterForNavigation<OptionenPage, OptionenPageViewModel>();
            containerRegistry.RegisterForNavigation<MessagePhonePage, MessagePhonePageViewModel>();
            containerRegistry.RegisterForNavigation<ChatInformationPage, ChatInformationPageViewModel>();
            containerRegistry.RegisterForNavigation<UserInformationPage, UserInformationPageViewModel>();
            containerRegistry.RegisterForNavigation<ImageVollbildPage, ImageVollbildPageViewModel>();
            containerRegistry.RegisterForNavigation<ChatsCreatePage, ChatsCreatePageViewModel>();
            containerRegistry.RegisterForNavigation<UpdateParticipantsPage, UpdateParticipantsPageViewModel>();
            containerRegistry.RegisterForNavigation<InviteContactsPage, InviteContactsPageViewModel>();
            containerRegistry.RegisterForNavigation<AllgemeineKontaktePage, AllgemeineKontaktePageViewModel>();
            containerRegistry.RegisterForNavigation<GroupAllgemeinCarouselPage, GroupAllgemeinCarouselPageViewModel>();
            // This page is registered twice, under its own name here and under "AddGroupPage"
            // below. Both keys create the same page and view model pair.
            containerRegistry.RegisterForNavigation<GroupUebergabebuchCarouselPage, GroupUebergabebuchCarouselPageViewModel>();
            // "AddGroupPage" is the page that AllgemeineKontaktePageViewModel opens for a user with
            // the handover book (hasUebergabebuch): the handover book wizard.
            containerRegistry.RegisterForNavigation<GroupUebergabebuchCarouselPage, GroupUebergabebuchCarouselPageViewModel>("AddGroupPage");
            containerRegistry.RegisterForNavigation<BenutzerinformationenPage, BenutzerinformationenPageViewModel>();
            containerRegistry.RegisterForNavigation<WebViewPage, WebViewPageViewModel>();
        }

        /// <summary>
        /// Returns false only when the top modal page sits at a root. Any other case, including no
        /// modal page, returns true.
        /// </summary>
        public bool CanGoBack()
        {
            Page page = MainPage.Navigation.ModalStack.LastOrDefault();
            if (page is ChatsTabletMDPage)
            {
                ChatsTabletMDPage chatsPage = page as ChatsTabletMDPage;

                OneNavigationPage masterPage = chatsPage.Master as OneNavigationPage;
                OneNavigationPage detailPage = chatsPage.Detail as OneNavigationPage;

                // Example: master and detail stacks both of size 1 give false. Pushing one page on
                // either side makes a count 2 and gives true.
                if (masterPage.Navigation.NavigationStack.Count == 1 && detailPage.Navigation.NavigationStack.Count == 1)
                {
                    return false;
                }
            }
            else if (page is AppTabbedPage)
            {

                OneNavigationPage tabPage = (page as AppTabbedPage).CurrentPage as OneNavigationPage;

                // These four pages are treated as the roots of the tabs. Any deeper page in the
                // current tab gives true.
                if (tabPage.CurrentPage is DashboardPage ||
                    tabPage.CurrentPage is ChatsPhonePage ||
                    tabPage.CurrentPage is OptionenPage ||
                    tabPage.CurrentPage is NewsPage)
                {
                    return false;
                }
            }
            return true;

        }

}
}
