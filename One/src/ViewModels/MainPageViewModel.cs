/*
 * Drives the login screen: it authenticates a user name and password online through a platform
 * authentication service, or without internet against the stored password, and then leaves for the
 * tabbed main page. Online login runs in stages: it stores the token, loads the current user,
 * connects both websockets and requests clients. The websocket "opened" event then sends an
 * Uebergabebuch permission request, and its answer, arriving as another websocket event, leads to
 * the dashboard, user info, credential storage and push registration. Saved credentials are read
 * at construction and may start an automatic login, depending on the stored login frequency.
 * Components signal each other through MessagingCenter and the Prism event aggregator.
 */
using Mitaro3Toolkit;
using Prism.Commands;
using Prism.Events;
using Prism.Logging;
using Prism.Mvvm;
using Prism.Navigation;
using Prism.Services;
using Rg.Plugins.Popup.Services;
using Rg.Plugins.Popup.Extensions;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using One.Views;
using Xamarin.Essentials;
using Xamarin.Forms;
using System.Runtime;
using Plugin.Permissions;
using Plugin.Media.Abstractions;
using System.Data.Common;
using FFImageLoading;
using Newtonsoft.Json.Linq;
using Plugin.Media;
using Plugin.Permissions.Abstractions;
using Newtonsoft.Json;
using System.Net;

namespace One.ViewModels
{
    /// <summary>
    /// Implements the Prism navigation callbacks so it can read LoginType and RegistrationSuccess
    /// on arrival and start a logout when NAVPARAMKEY_LOGOUT is passed.
    /// </summary>
    public class MainPageViewModel : BindableBase, INavigationAware, INavigatedAware, INavigatingAware
    {
        private IMitaroLogger _mitaroLogger;
        private string _loginType;
        private string _benutzername;
        private string _passwort;
        public string _errortext;
        readonly IPageDialogService _dialogService;
        private INavigationService _navigationService;
        IEventAggregator _eventAggregator;

        private List<ChatDto> _chats;

        /// <summary>
        /// Backing field for LoginCommand; RetrieveCredentials executes the command directly to
        /// start an automatic login.
        /// </summary>
        private DelegateCommand bot;

        public DelegateCommand LoginCommand
        {
            get => bot;
            set
            {
                if (Equals(bot, value))
                    return;
                bot = value;
                OnPropertyChanged(nameof(LoginCommand));
            }
        }
        private bool _isRunning;
        private bool _isEnabled;
        /// <summary>
        /// Set only by LoginOffline, so a second offline login in the same instance does not
        /// navigate to the dashboard again.
        /// </summary>
        private bool _isLoggedIn;
        /// <summary>
        /// True only while the "FirstConnect" handler is running LoginOnline; LoginOnline copies it
        /// before dispatching to the UI thread because the handler resets it as soon as LoginOnline
        /// returns, which can be before the queued UI work runs.
        /// </summary>
        private bool _isFirstConnect;
        /// <summary>
        /// Set during an automatic login so OnNavigatedTo does not re-enable the login controls;
        /// cleared just before navigating to AppTabbedPage.
        /// </summary>
        private bool _isLoggingIn;
        private DelegateCommand _registerCommand;

        IWebsocketManager _websocketManager;
        INotificationWebsocketManager _notificationWebsocketManager;
        ILocalDataManager _localDataManager;
        RemoteDataManager _remoteDataManager;

        IAuthenticationManager _authenticationManager;
        ICurrentUserManager _currentUserManager;
        ICurrentUserinfoManager _currentUserinfoManager;
        IUserinfoManager _userinfoManager;
        ILogoutManager _logoutManager;

        /// <summary>
        /// Both read through Singletons on every access, so they reflect whatever was last stored
        /// there; the constructor fills these entries before any use.
        /// </summary>
        ISetting _setting { get => Singletons.Instance.Setting; }
        IAccountInformation _accountInformation { get => Singletons.Instance.AccountInformation; }
        ICookieService _cookieService;

        /// <summary>
        /// Set by StoreCredentials when a different user logs in, and read by ShowDashboard to
        /// choose between going back and opening AppTabbedPage. ProcessHasUebergabebuch calls
        /// ShowDashboard before StoreCredentials, so that call sees the value from the previous
        /// StoreCredentials run.
        /// </summary>
        private bool _isBenutzerwechsel;
        /// <summary>
        /// Set by ShowDashboard and checked in ProcessHasUebergabebuch, so that a
        /// "NavigateToDashboard" message and the permission answer do not both navigate.
        /// </summary>
        private bool _isAlreadyNavigatedToDashboard;

        public string LoginType
        {
            get
            {
                return _loginType;
            }
            set
            {
                // The ordinal comparison treats a change of case as a real change, so "anna" to
                // "Anna" still raises a notification.
                if (string.Equals(_loginType, value, StringComparison.Ordinal))
                    return;

                SetProperty(ref _loginType, value, nameof(LoginType));
            }
        }
        /// <summary>
        /// Bound to the user name entry, and also filled from stored account data by
        /// RetrieveCredentials.
        /// </summary>
        public string Benutzername
        {
            get
            {
                return _benutzername;
            }
            set
            {
                if (string.Equals(_benutzername, value, StringComparison.Ordinal))
                    return;

                SetProperty(ref _benutzername, value, nameof(Benutzername));
            }
        }

        /// <summary>
        /// Filled from storage only when an automatic login applies; otherwise it comes from user
        /// input.
        /// </summary>
        public string Passwort
        {
            get
            {
                return _passwort;
            }
            set
            {
                if (string.Equals(_passwort, value, StringComparison.Ordinal))
                    return;

                SetProperty(ref _passwort, value, nameof(Passwort));
            }
        }

        /// <summary>
        /// Cleared at the start of each validation; set by validation failures and by every failed
        /// login path.
        /// </summary>
        public string Errortext
        {
            get
            {
                return _errortext;
            }
            set
            {
                if (string.Equals(_errortext, value, StringComparison.Ordinal))
                    return;

                SetProperty(ref _errortext, value, nameof(Errortext));
            }
        }

        /// <summary>
        /// Disables the login controls while a login runs; each failure path turns it back on, and
        /// so does OnNavigatedTo unless an automatic login is in progress.
        /// </summary>
        public bool IsEnabled
        {
            get => _isEnabled;
            set
            {
                if (_isEnabled == value)
                    return;
                SetProperty(ref _isEnabled, value, nameof(IsEnabled));
            }
        }

        public List<ChatDto> Chats
        {
            get => _chats;
            set
            {
                if (Equals(Chats, value))
                    return;
                SetProperty(ref _chats, value, nameof(Chats));
            }
        }

        /// <summary>
        /// Busy indicator. It is set by LoginOnline and CheckHasUebergabebuch, and cleared by the
        /// GET_USERS event, a missing internet connection or a failed login.
        /// </summary>
        public bool IsRunning
        {
            get => _isRunning;
            set
            {
                if (_isRunning == value)
                    return;
                SetProperty(ref _isRunning, value, nameof(IsRunning));
            }
        }

        public DelegateCommand RegisterCommand
        {
            get => _registerCommand;
            set
            {
                if (Equals(_registerCommand, value))
                    return;
                SetProperty(ref _registerCommand, value, nameof(RegisterCommand));
            }
        }

        /// <summary>
        /// The order matters: static services and Singletons are filled before anything reads
        /// _setting or _accountInformation, and _localDataManager exists before the background GUID
        /// load uses it.
        /// </summary>
        public MainPageViewModel(ILoggerFacade mitaroLogger, INavigationService navigationService, IPageDialogService dialogService, IEventAggregator eventAggregator,
            INotificationWebsocketManager notificationWebsocketManager, ISetting setting, IAccountInformation accountInformation, IDependencyService dependencyService,
            IWebsocketManager websocketManager, ICookieService cookieService)
        {
            // Stored statically because every other method here fetches platform services
            // (authentication, REST client, push notifications, message bar) through
            // DependencyServiceManager.
            DependencyServiceManager.DependencyService = dependencyService;

            // Each new MainPageViewModel replaces the shared notification list with an empty one.
            NotificationListManager.Instance.NotificationList = new ObservableCollection<NotificationDataDto>();

            // The injected logger must be a MitaroLogger at runtime; any other type makes this
            // cast throw InvalidCastException.
            _mitaroLogger = ((MitaroLogger)mitaroLogger).getLogger();

            _notificationWebsocketManager = notificationWebsocketManager;
            _websocketManager = websocketManager;

            _navigationService = navigationService;

            Singletons.Instance.AccountInformation = accountInformation;
            Singletons.Instance.Setting = setting;

            _authenticationManager = AuthenticationManager.Instance;
            _currentUserManager = CurrentUserManager.Instance;
            _currentUserinfoManager = CurrentUserinfoManager.Instance;
            _userinfoManager = UserinfoManager.Instance;
            _logoutManager = LogoutManager.Instance;

            _dialogService = dialogService;

            _cookieService = cookieService;

            _eventAggregator = eventAggregator;
            LoginCommand = new DelegateCommand(Login);
            RegisterCommand = new DelegateCommand(OpenRegisterUrl);
            // Both websocket events go to OnWebsocketMessage until ProcessHasUebergabebuch
            // switches them to OnMessageIn.
            _eventAggregator.GetEvent<WebsocketMessages>().Subscribe(OnWebsocketMessage);
            _eventAggregator.GetEvent<WebsocketProcessMessage>().Subscribe(OnWebsocketMessage);
            IsEnabled = true;

            _localDataManager = new SqliteLocalDataManager(_mitaroLogger);

            // Fire and forget: the constructor returns before the GUID is set, and any exception
            // stays inside the task.
            Task.Run(async () =>
            {
                await LoadGuid();
            });

            CheckPermissions();

            // Credentials are restored unless this is both the first launch ever and a first
            // login. Example: on a fresh install with IsFirstLogin true nothing is restored;
            // IsFirstLogin is cleared below, so the next construction restores them. The check
            // must run before that flag is cleared.
            if (!(VersionTracking.IsFirstLaunchEver && _logoutManager.IsFirstLogin))
            {
                Device.BeginInvokeOnMainThread(async () =>
                {
                    await RetrieveCredentials();
                });
            }

            // A fresh install wipes users left in secure storage, so old accounts are not offered.
            if (VersionTracking.IsFirstLaunchEver)
            {
                SecureStorageAccountStore.DeleteAllSavedUsers();
            }

            if (_logoutManager.IsFirstLogin)
            {
                _logoutManager.IsFirstLogin = false;
            }

            // Handles one "FirstConnect" from App: it runs LoginOnline on a background thread with
            // _isFirstConnect raised, then unsubscribes. LoginOnline later sends "FirstConnect"
            // with a MainPageViewModel sender, which this App-typed subscription does not receive.
            MessagingCenter.Subscribe<App>(this, "FirstConnect", (sender) =>
            {
                Task.Run(async () =>
                {
                    _isFirstConnect = true;
                    await LoginOnline();
                    _isFirstConnect = false;
                });
                MessagingCenter.Unsubscribe<App>(this, "FirstConnect");
            });

            MessagingCenter.Subscribe<IWebsocketManager>(this, "NavigateToDashboard", (sender) =>
            {
                ShowDashboard();
            });
            // Resends queued offline messages, stamped with the current time in milliseconds, but
            // only while the websocket is connected.
            MessagingCenter.Subscribe<App>(this, "SendOfflineMessages", async (sender) =>
            {
                if (_websocketManager != null && _websocketManager.IsConnected())
                {
                    var messageDtos = await _localDataManager.GetOfflineMessages();
                    var timestamp = CommonUtils.MillisecondsFromDateTime(DateTime.Now.ToLocalTime());
                    websocketManager.SendTextMessages(messageDtos, timestamp);
                }
            });
        }

        /// <summary>
        /// Reuses the stored GUID, or creates one and saves it when there is no record or the
        /// stored GUID is empty, so the same value survives restarts.
        /// </summary>
        private async Task LoadGuid()
        {
            UserserviceDto userserviceDto = await _localDataManager.getUserserviceDto();

            if (userserviceDto == null || string.IsNullOrEmpty(userserviceDto.guid))
            {
                Guid guid = Guid.NewGuid();
                OneAppUtils.setGuid(guid.ToString());
                await _localDataManager.updateUserservice(guid.ToString());
            }
            else
            {
                OneAppUtils.setGuid(userserviceDto.guid);
            }
        }

        /// <summary>
        /// Checks camera, storage and photos, and requests only those not granted in a single call.
        /// Example: camera granted, storage denied, photos unknown leads to a request for Storage
        /// and Photos.
        /// </summary>
        private async void CheckPermissions()
        {
            var cam_status = await CrossPermissions.Current.CheckPermissionStatusAsync(Permission.Camera);
            var storage_status = await CrossPermissions.Current.CheckPermissionStatusAsync(Permission.Storage);
            var photos_status = await CrossPermissions.Current.CheckPermissionStatusAsync(Permission.Photos);

            List<Permission> permissionsToRequest = new List<Permission>();

            if (cam_status != PermissionStatus.Granted)
            {
                permissionsToRequest.Add(Permission.Camera);
            }
            if (storage_status != PermissionStatus.Granted)
            {
                permissionsToRequest.Add(Permission.Storage);
            }
            if (photos_status != PermissionStatus.Granted)
            {
                permissionsToRequest.Add(Permission.Photos);
            }

            if (permissionsToRequest.Count > 0)
            {
                await CrossPermissions.Current.RequestPermissionsAsync(permissionsToRequest.ToArray());
            }
        }

        /// <summary>
        /// Events are matched by the Name of the socket event, and each check is independent. A
        /// null message is ignored.
        /// </summary>
        private async void OnWebsocketMessage(AntwortDto message)
        {
            if (message == null)
            {
                return;
            }
            // The websocket opening starts the Uebergabebuch permission request on the UI thread.
            if (message.socketevent == SocketEventsEnm.WEBSOCKET_OPENED.Name)
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    CheckHasUebergabebuch();
                });
            }
            if (message.socketevent == SocketEventsEnm.GET_USERS.Name)
            {
                IsRunning = false;
            }

            // A positive answer to the permission request continues the login flow on the UI
            // thread.
            if (message.socketevent == SocketEventsEnm.USER_HAS_UEBERGABEBUCH.Name)
            {
                Device.BeginInvokeOnMainThread(async () =>
                {
                    await ProcessHasUebergabebuch();
                });
            }
            // An incoming message confirms delivery, so its offline copy with the same tmpId is
            // deleted from local storage.
            if (message.socketevent == SocketEventsEnm.MESSAGE_IN.Name)
            {
                MessageDto messageDto = await JsonParser.ParseMessageDtoAsync(message.data.ToString());
                await _localDataManager.DeleteOfflineMessageByTmpId(messageDto.tmpId);
                await _localDataManager.GetOfflineMessages();
            }

        }

        /// <summary>
        /// Replaces OnWebsocketMessage once the dashboard stage is reached; it handles only
        /// MESSAGE_IN and does not check for null.
        /// </summary>
        private async void OnMessageIn(AntwortDto message)
        {
            if (message.socketevent == SocketEventsEnm.MESSAGE_IN.Name)
            {
                MessageDto messageDto = await JsonParser.ParseMessageDtoAsync(message.data.ToString());
                await _localDataManager.DeleteOfflineMessageByTmpId(messageDto.tmpId);
            }
        }

        private async Task ProcessHasUebergabebuch()
        {
            var pushNotifications = DependencyServiceManager.DependencyService.Get<IPushNotifications>();

            // Switching handlers stops later WEBSOCKET_OPENED or USER_HAS_UEBERGABEBUCH events
            // from running this flow again.
            _eventAggregator.GetEvent<WebsocketMessages>().Unsubscribe(OnWebsocketMessage);
            _eventAggregator.GetEvent<WebsocketProcessMessage>().Unsubscribe(OnWebsocketMessage);

            _eventAggregator.GetEvent<WebsocketMessages>().Subscribe(OnMessageIn);
            _eventAggregator.GetEvent<WebsocketProcessMessage>().Subscribe(OnMessageIn);

            if (!_isAlreadyNavigatedToDashboard)
            {
                ShowDashboard();
            }

            // Loads all users' information first; StoreCredentials then relies on CurrentUser,
            // which GetCurrentUserInfo loaded during LoginOnline.
            await GetUserInfo();

            await StoreCredentials();

            Device.BeginInvokeOnMainThread(() =>
            {
                // Needs CurrentUser.openId, so it can only run after GetCurrentUserInfo has filled
                // CurrentUser.
                pushNotifications.registerForPushNotifications(_currentUserManager.CurrentUser.openId, _mitaroLogger);
            });

            // Saves only the date part, which RetrieveCredentials compares with today's date for
            // the TAEGLICH frequency.
            _accountInformation.SetLastLoginDate(DateTime.Now.Date);
            Device.BeginInvokeOnMainThread(() =>
            {
                GetUsers();
            });
        }

        /// <summary>
        /// Without internet it just clears the busy flag; otherwise the contacts request leads to
        /// GET_USERS, which clears it.
        /// </summary>
        private async void GetUsers()
        {
            if (!CommonUtils.isInternetAvailable())
            {
                IsRunning = false;
                return;
            }
            await _localDataManager.getAllUsers();
            _remoteDataManager.requestContacts();
        }
        /// <summary>
        /// Raises the busy flag before the request. Request errors are logged and not rethrown.
        /// </summary>
        private void CheckHasUebergabebuch()
        {
            IsRunning = true;
            if (!CommonUtils.isInternetAvailable())
            {
                IsRunning = false;
                return;
            }
            try
            {
                _remoteDataManager.requestUebergabebuchberechtigung();
            }
            catch (Exception e)
            {
                _mitaroLogger.Error(e.Message, e);
            }
        }
        /// <summary>
        /// The flag is set before dispatching, so a later failed navigation still counts as done.
        /// Exceptions inside the dispatched lambdas are not caught here.
        /// </summary>
        private void ShowDashboard()
        {
            try
            {
                _isAlreadyNavigatedToDashboard = true;
                // On an OnResume login by the same user this page is popped off the navigation
                // stack; in every other case AppTabbedPage is opened, modal and without animation.
                if ((LoginType == "OnResume") && (!_isBenutzerwechsel))
                {
                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        await _navigationService.GoBackAsync();
                    });
                }
                else
                {
                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        _isLoggingIn = false;
                        await _navigationService.NavigateAsync("AppTabbedPage", null, true, false);
                    });
                }
            }
            catch (Exception e)
            {
                _mitaroLogger.Error(e.Message, e);
                throw;
            }
        }

        public void OnNavigatedFrom(INavigationParameters parameters)
        {
        }

        public async void OnNavigatedTo(INavigationParameters parameters)
        {
            // Coming back to this page lifts the logout block on websocket sends.
            LogoutManager.Instance.PreventWebsocketSend = false;
            if (IsEnabled == false && (!_isLoggingIn))
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    IsEnabled = true;
                });
            }

            if (parameters != null)
            {
                if (parameters.ContainsKey("LoginType"))
                {
                    LoginType = (string)parameters["LoginType"];
                }
                if (parameters.ContainsKey("RegistrationSuccess"))
                {
                    // Shown after a successful registration, to tell the user that their email
                    // address must be confirmed.
                    await _dialogService.DisplayAlertAsync("E-Mail Adresse bestätigen", "Um Ihren Account nutzen zu können, müssen Sie Ihre Fabrikam ID bestätigen. Dazu wurde eine E-Mail an Sie geschickt. Klicken Sie auf den Link innerhalb dieser E-Mail um Ihren Account zu bestätigen.", "OK");
                }
            }
        }

        /// <summary>
        /// Order matters: it disables the controls, signals the tap, loads the login preference for
        /// the typed name, validates the input and then picks online or offline login by
        /// connectivity.
        /// </summary>
        private async void Login()
        {
            Device.BeginInvokeOnMainThread(()=> {
                IsEnabled = false;
            });
            MessagingCenter.Send<MainPageViewModel>(this, "LoginButtonTapped");

            Application.Current.Properties["IsSwitchZugangsdatenOn"] = true;

            // The preference is applied before validation, so it is set even when the input is
            // later rejected.
            string loginPrefString = await _accountInformation.GetLoginPreference(Benutzername);
            _setting.SetLoginPreference(LoginFrequencyEnm.ParseFromString(loginPrefString));

            if (!EingabeValidation())
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    IsEnabled = true;
                });
                return;
            }

            if (CommonUtils.isInternetAvailable())
            {
                await LoginOnline();
            }
            else
            {
                LoginOffline();
            }

        }

        /// <summary>
        /// AuthenticateAsync returns a tuple: Item1 is success and Item2 is the error text shown on
        /// failure. Exceptions from authentication or from dispatching are shown in Errortext;
        /// exceptions inside the UI lambda are not caught here.
        /// </summary>
        private async Task LoginOnline()
        {
            try
            {
                IsRunning = true;
                var authentication = DependencyServiceManager.DependencyService.Get<IOneAuthentication>();
                var isAuthenticated = await authentication.AuthenticateAsync(_benutzername, _passwort);
                if (isAuthenticated.Item1)
                {
                    var isFirstConnect = _isFirstConnect;
                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        MessagingCenter.Send<MainPageViewModel>(this, "Login");

                        // The token goes to account storage and to the authentication manager; on
                        // Android it is also set as a cookie.
                        _accountInformation.SetToken(authentication.Token);
                        _authenticationManager.Token = authentication.Token;
                        if (Device.RuntimePlatform == Device.Android)
                        {
                            _cookieService.SetCookie(authentication.Token);
                        }

                        // A new RemoteDataManager is created for each successful online login,
                        // before the websockets connect, because their events call into it.
                        _remoteDataManager = new RemoteDataManager(_websocketManager, _eventAggregator, _mitaroLogger);
                        // The current user is awaited before the websockets connect, so push
                        // registration and StoreCredentials later find CurrentUser filled.
                        await GetCurrentUserInfo();

                        NotificationHelperManager.Instance.Init(_mitaroLogger);

                        _notificationWebsocketManager.connect(_accountInformation.GetToken(), _eventAggregator, _mitaroLogger);
                        _websocketManager.connect(_accountInformation.GetToken(), _eventAggregator, _mitaroLogger);


                        GetPatienten();

                        // Offline messages are sent right away only if the connection is already
                        // up; otherwise "SendOfflineMessages" can send them later.
                        if (_websocketManager != null && _websocketManager.IsConnected())
                        {
                            var messageDtos = await _localDataManager.GetOfflineMessages();
                            var timestamp = CommonUtils.MillisecondsFromDateTime(DateTime.Now.ToLocalTime());
                            _websocketManager.SendTextMessages(messageDtos, timestamp);
                        }

                        MessagingCenter.Send<MainPageViewModel>(this, "LoadWidgets");

                        // Uses the value copied before dispatch, because the "FirstConnect"
                        // handler may have reset the field by the time this runs.
                        if (isFirstConnect)
                        {
                            MessagingCenter.Send<MainPageViewModel>(this, "FirstConnect");
                        }
                    });
                }
                else
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        Errortext = isAuthenticated.Item2;
                        IsRunning = false;
                        IsEnabled = true;
                    });
                }
            }
            catch (Exception e)
            {
                _mitaroLogger.Error(e.Message, e);
                Device.BeginInvokeOnMainThread(() =>
                {
                    Errortext = e.Message;
                    IsRunning = false;
                    IsEnabled = true;
                });
            }
        }

        private void GetPatienten()
        {
            _remoteDataManager.RequestClients();
        }

        private async Task GetCurrentUserInfo()
        {
            IChatRestful chatRestful = DependencyServiceManager.DependencyService.Get<IChatRestful>();

            _currentUserManager.CurrentUser = await chatRestful.GetBenutzerAsync();
            // The "current" argument fetches the logged-in user's information; StoreCredentials
            // serializes both values into storage.
            _currentUserinfoManager.CurrentUserinfo = await chatRestful.getUserinformation("current");
        }

        private async Task GetUserInfo()
        {
            IChatRestful chatRestful = DependencyServiceManager.DependencyService.Get<IChatRestful>();
            _userinfoManager.UserinfoDtos = await chatRestful.getUserinformation();
            _userinfoManager.RefreshUserStatus();
        }

        /// <summary>
        /// Restores CurrentUser and CurrentUserinfo from the JSON strings held by the account
        /// information, so offline login has user data without the server.
        /// </summary>
        private void GetUserInfoOffline()
        {
            UserDto user = Newtonsoft.Json.JsonConvert.DeserializeObject<UserDto>(_accountInformation.GetUser());
            UserinfoDto infos = Newtonsoft.Json.JsonConvert.DeserializeObject<UserinfoDto>(_accountInformation.GetUserinfo());
            _currentUserManager.CurrentUser = user;
            _currentUserinfoManager.CurrentUserinfo = infos;
        }

        /// <summary>
        /// Runs only when both fields are non-blank. For a new user it wipes the local database and
        /// both document directories before storing credentials.
        /// </summary>
        private async Task StoreCredentials()
        {
            _isBenutzerwechsel = false;
            if ((!string.IsNullOrWhiteSpace(Benutzername)) && (!string.IsNullOrWhiteSpace(Passwort)))
            {
                if (_accountInformation.IsNewUser(Benutzername))
                {
                    _mitaroLogger.Info("Benutzerwechsel");
                    _isBenutzerwechsel = true;
                    await _localDataManager.deleteDatabase();
                    CommonUtils.emptyDirectory(CommonUtils.getPublicDocumentsPath());
                    CommonUtils.emptyDirectory(CommonUtils.getDocumentsPath());
                }

                string loginPrefString = await _accountInformation.GetLoginPreference(Benutzername);
                // The mail address is lowercased before comparing. If the organisation changed, it
                // warns the user, marks a relogin, wipes the database, broadcasts INTRANET_CHANGED
                // and returns without storing credentials.
                if (await _accountInformation.HasOrganisationChanged(_currentUserManager.CurrentUser.mail.ToLower(), _currentUserManager.CurrentUser.organisation.name))
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        IMessageBar messageBox = DependencyServiceManager.DependencyService.Get<IMessageBar>();
                        if (messageBox != null)
                        {
                            messageBox.showMessage(MessageContentEnm.INTRANET_CHANGED.Title, MessageContentEnm.INTRANET_CHANGED.Message, MessageTypeEnm.DANGER_WARNING);
                        }
                    });

                    // IsReLogin also stops RetrieveCredentials from auto-filling credentials on
                    // the next construction.
                    _logoutManager.IsReLogin = true;
                    await _localDataManager.deleteDatabase();
                    MessagingCenter.Send<Application>(Application.Current, "INTRANET_CHANGED");
                    return;
                }

                await _accountInformation.StoreNewUser(Benutzername, Passwort, _authenticationManager.Token, "true",_currentUserManager.CurrentUser.organisation.name, Newtonsoft.Json.JsonConvert.SerializeObject(_currentUserManager.CurrentUser), Newtonsoft.Json.JsonConvert.SerializeObject(_currentUserinfoManager.CurrentUserinfo), loginPrefString);
                _accountInformation.SetCurrentUser(_currentUserManager.CurrentUser);
            }
        }

        /// <summary>
        /// Auto-login runs only when no relogin is pending and a user is stored. If the last login
        /// date cannot be read, it returns without doing anything.
        /// </summary>
        private async Task RetrieveCredentials()
        {
            if ((_logoutManager.IsReLogin == false) && _accountInformation.HasUser())
            {
                Benutzername = _accountInformation.GetUsername();
                string loginPrefString = await _accountInformation.GetLoginPreference(Benutzername);

                LoginFrequencyEnm loginPref = LoginFrequencyEnm.ParseFromString(loginPrefString);

                _setting.SetLoginPreference(loginPref);

                DateTime dateToday = DateTime.Now.Date;
                DateTime dateLogin;
                try
                {
                    dateLogin = _accountInformation.GetLastLoginDate();
                }
                catch (Exception)
                {
                    return;
                }

                if (loginPref != null)
                {
                    // EINMAL logs in every time; TAEGLICH logs in only when the last login date
                    // equals today. Example: last login yesterday with TAEGLICH means the user
                    // must type the password.
                    if ((loginPref.Key == LoginFrequencyEnm.TAEGLICH.Key && 0 == dateLogin.CompareTo(dateToday)) || loginPref.Key == LoginFrequencyEnm.EINMAL.Key)
                    {
                        Passwort = _accountInformation.GetPassword();
                        _isLoggingIn = true;
                        // Runs Login as if the button had been tapped; _isLoggingIn keeps
                        // OnNavigatedTo from re-enabling the controls meanwhile.
                        LoginCommand.Execute();
                    }
                }
            }
        }

        /// <summary>
        /// Compares the stored password with the typed one by exact string equality, and needs a
        /// stored user to do so.
        /// </summary>
        private void LoginOffline()
        {
            if (_accountInformation.HasUser())
            {
                if (_accountInformation.GetPassword() == _passwort)
                {
                    MessagingCenter.Send<MainPageViewModel>(this, "Login");
                    NotificationHelperManager.Instance.Init(_mitaroLogger);
                    GetUserInfoOffline();
                    if (!_isLoggedIn)
                    {
                        _isLoggedIn = true;
                        ShowDashboard();
                    }
                }
                else
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        Errortext = AppResources.passwort_falsch;
                        IsRunning = false;
                        IsEnabled = true;
                    });
                }
            }
            else
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    Errortext = AppResources.account_nicht_gefunden;
                    IsRunning = false;
                    IsEnabled = true;
                });
            }
        }

        /// <summary>
        /// Only empty or null values are rejected, so a user name of spaces passes. The user name
        /// is checked before the password, so only one error shows at a time.
        /// </summary>
        private bool EingabeValidation()
        {
            Errortext = "";

            if (_benutzername == "" || _benutzername == null)
            {
                Errortext = AppResources.error_benutzername;
                return false;
            }

            if (_passwort == "" || _passwort == null)
            {
                Errortext = AppResources.error_passwort;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Navigates modally to RegisterPage inside OneNavigationPage; no URL is opened.
        /// </summary>
        private async void OpenRegisterUrl()
        {
            await _navigationService.NavigateAsync("OneNavigationPage/RegisterPage", null, true);
        }

        public async void OnNavigatingTo(INavigationParameters parameters)
        {
            if (parameters != null && parameters.ContainsKey("NAVPARAMKEY_LOGOUT"))
            {
                // Logs out only when a relogin is pending or this is not the first login, and
                // hands both websocket managers to the logout manager.
                if (_logoutManager.IsReLogin || (_logoutManager.IsFirstLogin == false))
                {
                    _logoutManager.Logout(_websocketManager, _notificationWebsocketManager);
                }
            }
        }
    }
}
