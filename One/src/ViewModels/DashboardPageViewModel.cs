/*
 * Backs the dashboard screen. It loads the user's widgets from a REST service, splits them into
 * carousel pages of nine, sizes the carousel from the screen width, and shows a growing window of
 * the shared notification list. Widget and notification data live in the singletons
 * WidgetListManager and NotificationListManager, so WidgetList and NotificationsList read and
 * write shared state rather than fields of this instance. Other parts of the app drive it through
 * Prism events and MessagingCenter messages subscribed in the constructor; for example,
 * LoadWidgets starts LoadWidgetsAsync. Deleting or tapping a notification removes it locally
 * first, then on the server, and then re-sends the dashboard, widget and app badge counts.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Mitaro3Toolkit;
using Newtonsoft.Json;
using One.Views;
using Prism.Commands;
using Prism.Events;
using Prism.Logging;
using Prism.Mvvm;
using Prism.Navigation;
using Prism.Services;
using Xamarin.Forms;

namespace One.ViewModels
{
    /// <summary>
    /// Implements INavigationAware so that Prism calls OnNavigatedTo, which rebuilds the displayed
    /// notification window each time the page is shown.
    /// </summary>
    public class DashboardPageViewModel : BindableBase, INavigationAware

    {
        #region boolean properties

        /// <summary>
        /// Starts true so the empty-widgets state (IsNoWidgetsFound) stays hidden until a load
        /// reports otherwise.
        /// </summary>
        private bool _isWidgetsFound = true;
        /// <summary>
        /// Starts true; the constructor clears it only when the shared list exists and is empty.
        /// </summary>
        private bool _isNotificationsFound = true;

        #endregion

        /// <summary>
        /// Size of one carousel page. SetWidgetCarouselSource cuts WidgetList into containers of
        /// this many widgets.
        /// </summary>
        private readonly int _numberOfWidgetsPerPage = 9;
        /// <summary>
        /// Current cap on DisplayedNotificationList. Only LoadMore changes it, raising it by
        /// _intervallLaden, and nothing here lowers it again, so it grows over the lifetime of this
        /// view model: 20, 40, 60 and so on.
        /// </summary>
        private int _maxNumberOfNotifications = 20;
        private readonly int _intervallLaden = 20;

        #region fields

        /// <summary>
        /// NAVPARAMKEY_LOGOUT is added with a null value in DisplayOptions, so only the presence of
        /// the key is passed along.
        /// </summary>
        public const string NAVPARAMKEY_WIDGET = "NAVPARAMKEY_WIDGET";
        public const string NAVPARAMKEY_LOGOUT = "NAVPARAMKEY_LOGOUT";

        private INavigationService _navigationService;
        private IChatRestful _chatRestful;
        private IWidgetRestful _widgetRestful;

        private IMitaroLogger _mitaroLogger;
        /// <summary>
        /// Created in the constructor rather than injected. NotificationTapped uses it to look up a
        /// chat by id.
        /// </summary>
        private ILocalDataManager _localDataManager;

        private IEventAggregator _eventAggregator;
        private readonly ISetting _setting;
        private IPageDialogService _dialogService;
        private IWebsocketManager _websocketManager;
        private ILogoutManager _logoutManager;
        private ISqliteHelper _sqliteHelper;

        #endregion

        #region Commands

        private DelegateCommand _loeschenCommand;
        private DelegateCommand _onImageClickedCommand;
        private DelegateCommand _loadMoreCommand;
        private DelegateCommand _onSearchClickedCommand;
        private DelegateCommand _chatCommand;

        #endregion

        #region Observable Collections

        /// <summary>
        /// Carousel pages. Each WidgetContainer holds up to _numberOfWidgetsPerPage widgets and is
        /// built by SetWidgetCarouselSource.
        /// </summary>
        private ObservableCollection<WidgetContainer> _widgetCarouselSource;
        /// <summary>
        /// The visible slice of NotificationsList, in the same order and at most
        /// _maxNumberOfNotifications items long.
        /// </summary>
        private ObservableCollection<NotificationDataDto> _displayedotificationList;

        #endregion

        #region dto

        private WidgetDto _selectedWidgetDto;

        #endregion

        #region properties

        private bool _isBusy;
        private bool _isBusyNotifications;

        private bool _isWidgetsLoaded;
        private int _positionDashboard;
        private int _positionWidget;
        private double _carouselViewHeight;
        private bool _isWidgetIconVisible;
        /// <summary>
        /// Stays -1 until a WidgetWebView reports its height through the
        /// WebViewHeightRequestChanged message.
        /// </summary>
        private double _webViewHeight = -1;

        public double WebViewHeight
        {
            get { return _webViewHeight; }
            set
            {
                if (_webViewHeight == value)
                    return;
                SetProperty(ref _webViewHeight, value);
            }
        }

        private double _stackWebViewHeight = -1;

        public double StackWebViewHeight
        {
            get { return _stackWebViewHeight; }
            set
            {
                if (_stackWebViewHeight == value)
                    return;
                SetProperty(ref _stackWebViewHeight, value);
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Fixed height of one notification row: 75 on iOS, and 72 on Android and every other
        /// platform. ListViewHeight multiplies by it.
        /// </summary>
        public int RowHeight
        {
            get
            {
                if (Device.RuntimePlatform == "Android")
                    return 72;
                if (Device.RuntimePlatform == "iOS")
                    return 75;
                return 72;
            }
        }

        /// <summary>
        /// Height the notification list needs for every displayed row, plus one extra row for the
        /// load-more entry when CanLoadMoreNotifications holds. Example on Android: 20 displayed of
        /// 30 total gives 20 × 72 + 72 = 1512. The value is computed on read, so code that changes
        /// either list has to raise ListViewHeight itself.
        /// </summary>
        public double ListViewHeight
        {
            get
            {
                if (DisplayedNotificationList != null)
                {
                    double listviewHeight = DisplayedNotificationList.Count * RowHeight;

                    if (CanLoadMoreNotifications)
                        listviewHeight += RowHeight;

                    return listviewHeight;
                }

                return 0;
            }
        }

        /// <summary>
        /// Captured once at construction. LoadWidgetsAsync uses its organisation id to query the
        /// latest news title.
        /// </summary>
        private UserDto currentUser;

        private string _latestNewsTitleText;

        #endregion
       

        #region getter, setter

        public ObservableCollection<NotificationDataDto> DisplayedNotificationList
        {
            get { return _displayedotificationList; }
            set
            {
                if (Equals(DisplayedNotificationList, value))
                    return;
                // A new collection also raises CanLoadMoreNotifications and ListViewHeight,
                // because both are derived from this list's count.
                SetProperty(ref _displayedotificationList, value);
                RaisePropertyChanged(nameof(CanLoadMoreNotifications));
                RaisePropertyChanged(nameof(ListViewHeight));
            }
        }

        public double CarouselViewHeight
        {
            get { return _carouselViewHeight; }
            set
            {
                if (_carouselViewHeight == value)
                    return;
                SetProperty(ref _carouselViewHeight, value);
            }
        }

        public ObservableCollection<WidgetContainer> WidgetCarouselSource
        {
            get { return _widgetCarouselSource; }
            set
            {
                if (Equals(WidgetCarouselSource, value))
                    return;
                SetProperty(ref _widgetCarouselSource, value);
            }
        }

        public int PositionDashboard
        {
            get { return _positionDashboard; }
            set
            {
                if (_positionDashboard == value)
                    return;
                SetProperty(ref _positionDashboard, value);
            }
        }

        public int PositionWidget
        {
            get { return _positionWidget; }
            set
            {
                if (_positionWidget == value)
                    return;
                SetProperty(ref _positionWidget, value);
            }
        }

        /// <summary>
        /// Reads and writes the collection held by NotificationListManager, so every user of that
        /// singleton sees the same list. Assigning a null or empty list sets IsNotificationsFound
        /// to false.
        /// </summary>
        public ObservableCollection<NotificationDataDto> NotificationsList
        {
            get { return NotificationListManager.Instance.NotificationList; }
            set
            {
                if (Equals(NotificationsList, value))
                    return;

                NotificationListManager.Instance.NotificationList = value;

                if (NotificationsList?.Count > 0)
                {
                    IsNotificationsFound = true;
                }
                else
                    IsNotificationsFound = false;
                RaisePropertyChanged();

                OnPropertyChanged(nameof(CanLoadMoreNotifications));

                OnPropertyChanged(nameof(ListViewHeight));
            }
        }

        public bool IsBusy
        {
            get { return _isBusy; }
            set
            {
                if (_isBusy == value)
                    return;
                SetProperty(ref _isBusy, value);
            }
        }

        public bool IsBusyNotifications
        {
            get { return _isBusyNotifications; }
            set
            {
                if (_isBusyNotifications == value)
                    return;
                SetProperty(ref _isBusyNotifications, value);
            }
        }

        public bool IsWidgetsFound
        {
            get { return _isWidgetsFound; }
            set
            {
                if (_isWidgetsFound == value)
                    return;
                // IsNoWidgetsFound is derived from this flag, so its change is raised here.
                SetProperty(ref _isWidgetsFound, value);
                RaisePropertyChanged(nameof(IsNoWidgetsFound));
            }
        }

        public bool IsNotificationsFound
        {
            get { return _isNotificationsFound; }
            set
            {
                if (_isNotificationsFound == value)
                    return;
                SetProperty(ref _isNotificationsFound, value);
                RaisePropertyChanged(nameof(IsNoNotificationsFound));
            }
        }

        /// <summary>
        /// Raises IsNoNotificationsFound because that value also requires widgets to be loaded. The
        /// empty-notifications state therefore stays hidden until SetWidgetCarouselSource has run.
        /// </summary>
        public bool IsWidgetsLoaded
        {
            get { return _isWidgetsLoaded; }
            set
            {
                if (_isWidgetsLoaded == value)
                    return;
                SetProperty(ref _isWidgetsLoaded, value);
                RaisePropertyChanged(nameof(IsNoNotificationsFound));
            }
        }

        /// <summary>
        /// True only when there are no notifications and the widgets have finished loading.
        /// </summary>
        public bool IsNoNotificationsFound
        {
            get { return !IsNotificationsFound && IsWidgetsLoaded; }
        }

        public bool IsNoWidgetsFound
        {
            get { return !IsWidgetsFound; }
        }

        /// <summary>
        /// True when the displayed window holds fewer items than the full list, e.g. 20 displayed
        /// of 25. False if either list is null.
        /// </summary>
        public bool CanLoadMoreNotifications
        {
            get
            {
                if (DisplayedNotificationList != null && NotificationsList != null
                                                      && DisplayedNotificationList.Count < NotificationsList.Count)
                    return true;
                return false;
            }
        }

        public WidgetDto SelectedWidgetDto
        {
            get { return _selectedWidgetDto; }
            set
            {
                if (Equals(_selectedWidgetDto, value))
                    return;
                SetProperty(ref _selectedWidgetDto, value);
            }
        }

        public DelegateCommand LoeschenCommand
        {
            get { return _loeschenCommand; }
            set
            {
                if (Equals(_loeschenCommand, value))
                    return;
                SetProperty(ref _loeschenCommand, value);
            }
        }

        public DelegateCommand LoadMoreCommand
        {
            get { return _loadMoreCommand; }
            set
            {
                if (Equals(_loadMoreCommand, value))
                    return;
                SetProperty(ref _loadMoreCommand, value);
            }
        }

        public DelegateCommand OnImageClickedCommand
        {
            get { return _onImageClickedCommand; }
            set
            {
                if (Equals(_onImageClickedCommand, value))
                    return;
                SetProperty(ref _onImageClickedCommand, value);
            }
        }

        public DelegateCommand OnSearchClickedCommand
        {
            get { return _onSearchClickedCommand; }
            set
            {
                if (Equals(_onSearchClickedCommand, value))
                    return;
                SetProperty(ref _onSearchClickedCommand, value);
            }
        }

        public DelegateCommand ChatCommand
        {
            get { return _chatCommand; }
            set
            {
                if (Equals(_chatCommand, value))
                    return;
                SetProperty(ref _chatCommand, value);
            }
        }

        /// <summary>
        /// Backed by WidgetListManager. For a new list, each widget's WidgetMargin is set to half
        /// its DistanceBetweenWidgets on every side, so two neighbouring widgets end up the full
        /// distance apart: a distance of 10 gives a margin of 5 on each. After that,
        /// WidgetListChanged is sent through MessagingCenter.
        /// </summary>
        public ObservableCollection<WidgetDto> WidgetList
        {
            get { return WidgetListManager.Instance.WidgetList; }
            set
            {
                if (Equals(WidgetList, value))
                    return;

                if (WidgetListManager.Instance.WidgetList != value)
                {
                    WidgetListManager.Instance.WidgetList = value;
                    for (var i = 0; i < WidgetList.Count; i++)
                    {
                        var distanceBetweenWidgets = WidgetList[i].DistanceBetweenWidgets;
                        var widgetMargin = new Thickness(distanceBetweenWidgets / 2);
                        WidgetList[i].WidgetMargin = widgetMargin;
                    }

                    // Listeners hear about the new list only after every margin has been set.
                    MessagingCenter.Send(this, "WidgetListChanged");
                    RaisePropertyChanged();
                }
            }
        }

        #endregion

        #region CTOR

        /// <summary>
        /// Stores the services, creates the commands and registers every event and message handler.
        /// These subscriptions are how the rest of the app drives this view model; the constructor
        /// itself loads no widgets.
        /// </summary>
        public DashboardPageViewModel(ILoggerFacade mitaroLogger, INavigationService navigationService,
            IChatRestful chatRestful, IWidgetRestful widgetRestful, IEventAggregator eventAggregator,
            ISetting setting, IPageDialogService pageDialogService, IWebsocketManager websocketManager, ISqliteHelper sqliteHelper)
        {
            // Only an existing, empty list clears the flag. A null list leaves
            // IsNotificationsFound at its initial true.
            if (NotificationsList?.Count == 0)
                IsNotificationsFound = false;

            _sqliteHelper = sqliteHelper;
            // The cast requires the injected logger to be an MitaroLogger. Any other implementation
            // throws InvalidCastException.
            _mitaroLogger = ((MitaroLogger)mitaroLogger).getLogger();
            // Uses the logger unwrapped on the line above, so this line must stay after it.
            _localDataManager = new SqliteLocalDataManager(_mitaroLogger);

            _navigationService = navigationService;
            _chatRestful = chatRestful;
            _widgetRestful = widgetRestful;
            _eventAggregator = eventAggregator;
            _setting = setting;
            _dialogService = pageDialogService;
            _websocketManager = websocketManager;
            _logoutManager = LogoutManager.Instance;
            currentUser = CurrentUserManager.Instance.CurrentUser;

            // None of these commands has a CanExecute predicate, so each is always enabled.
            LoeschenCommand = new DelegateCommand(DeleteAllNotifications);
            LoadMoreCommand = new DelegateCommand(LoadMore);
            OnImageClickedCommand = new DelegateCommand(DisplayOptions);
            OnSearchClickedCommand = new DelegateCommand(OnSearchClicked);
            ChatCommand = new DelegateCommand(OnChat);

            // Toggles short names on all carousel widgets. The source is set to null and then
            // restored on the main thread because the setter ignores an equal value. The null step
            // makes the later assignment raise a change, so a bound view picks up the list again.
            _eventAggregator.GetEvent<ShowWidgetShortnameEvent>().Subscribe(sender =>
            {
                var widgetList = WidgetCarouselSource;
                WidgetCarouselSource = null;

                Device.BeginInvokeOnMainThread(() =>
                {
                    WidgetCarouselSource = widgetList;

                    if (WidgetCarouselSource != null)
                    {
                        foreach (var widgetContainer in WidgetCarouselSource)
                        {
                            if (widgetContainer.WidgetsInContainer?.Count > 0)
                            {
                                foreach (var widget in widgetContainer.WidgetsInContainer)
                                {
                                    // sender is the bool carried by the event and becomes each
                                    // widget's IsShortNameVisible.
                                    widget.IsShortNameVisible = sender;
                                }
                            }
                        }

                        // The adjustment is relative to the current height, so it expects events
                        // to alternate between true and false. Repeating the same value applies
                        // the increment again.
                        RecalculateCarouselViewHeight(sender);

                        RaisePropertyChanged(nameof(WidgetCarouselSource));
                    }
                });
            });

            // Chat notifications for a given chat id are removed when another part of the app
            // publishes DeleteChatNotificationEvent.
            _eventAggregator.GetEvent<DeleteChatNotificationEvent>().Subscribe(chatId => { DeleteChatNotifications(chatId); });

            // IsBusy, which LoadWidgetsAsync and WidgetNavigating set, is cleared only by this
            // message and by WidgetNavigated.
            MessagingCenter.Subscribe<DashboardPage>(
                this, "DashboardCreated", sender =>
                {
                    IsBusy = false;
                });

            MessagingCenter.Subscribe<WidgetWebViewPageViewModel>(
                this, "WidgetNavigating", sender =>
                {
                    IsBusy = true;
                });

            MessagingCenter.Subscribe<WidgetWebViewPageViewModel>(
                this, "WidgetNavigated", sender =>
                {
                    IsBusy = false;
                });

            MessagingCenter.Subscribe<WidgetWebView>(
                this, "WebViewHeightRequestChanged", sender =>
                {
                    WebViewHeight = sender.HeightRequest;
                });

            // Runs after a notification has been added to the shared list. The displayed window is
            // rebuilt from NotificationsList, and IsNotificationsFound is set on the main thread.
            MessagingCenter.Subscribe<INotificationHelperManager>(
                this, "NotificationIntegrated", sender =>
                {
                    if (DisplayedNotificationList == null)
                        DisplayedNotificationList = new ObservableCollection<NotificationDataDto>();

                    BuildDisplayedNotificationList();

                    if (DisplayedNotificationList.Count > _maxNumberOfNotifications)
                        DisplayedNotificationList.RemoveAt(DisplayedNotificationList.Count - 1);

                    if (!IsNotificationsFound)
                        Device.BeginInvokeOnMainThread(() => IsNotificationsFound = true);
                });

            // LoadWidgets from MainPageViewModel is what starts LoadWidgetsAsync here.
            MessagingCenter.Subscribe<MainPageViewModel>(
                this, "LoadWidgets", async sender =>
                {
                    await LoadWidgetsAsync();
                });
        }

        /// <summary>
        /// Removes every chat notification whose first action carries the given chat id in its JSON
        /// Data. The loop walks a ToList snapshot, so removing from NotificationsList inside it
        /// does not break the enumeration. Each match is removed locally, deleted on the server,
        /// followed by a request for an app badge update, and finally dropped from the displayed
        /// window. Because this is async void, failures are only logged.
        /// </summary>
        private async void DeleteChatNotifications(long chatId)
        {
            try
            {
                if (NotificationsList?.Count > 0)
                {
                    foreach (var notification in NotificationsList.ToList())
                    {
                        if (notification.Category == NotificationCategoryEnm.Chat.Name &&
                            notification.ActionsList?.FirstOrDefault() != null)
                        {
                            var action = notification.ActionsList?.FirstOrDefault();
                            if (action != null)
                            {
                                // Data is turned back into text with ToString and parsed as an
                                // ActionChatDto. A parse failure jumps to the catch below and ends
                                // the whole loop, leaving any later matches in place.
                                var chatDto = JsonConvert.DeserializeObject<ActionChatDto>(action.Data.ToString());

                                if (chatDto?.chatId == chatId)
                                {
                                    NotificationsList.Remove(notification);
                                    if (NotificationsList.Count == 0)
                                        IsNotificationsFound = false;

                                    RaisePropertyChanged(nameof(NotificationsList));

                                    await _chatRestful.DeleteNotification(notification.Id);

                                    MessagingCenter.Send(this, "UpdateAppBadgeCount");

                                    if (DisplayedNotificationList != null &&
                                        DisplayedNotificationList.Contains(notification))
                                        DisplayedNotificationList.Remove(notification);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                _mitaroLogger.Error(e.Message, e);
            }
        }

        /// <summary>
        /// Rebuilds the window on the main thread: it copies NotificationsList in order and drops
        /// items from the end until the cap is met. Example: 45 notifications with a cap of 20 give
        /// the first 20. After one LoadMore the cap is 40 and 40 show; after another it is 60 and
        /// all 45 show, so CanLoadMoreNotifications turns false. NotificationsList must not be null
        /// here, because the copy constructor rejects null.
        /// </summary>
        private void BuildDisplayedNotificationList()
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                IsBusyNotifications = true;

                DisplayedNotificationList = new ObservableCollection<NotificationDataDto>(NotificationsList);
                while (DisplayedNotificationList.Count > _maxNumberOfNotifications)
                    DisplayedNotificationList.RemoveAt(DisplayedNotificationList.Count - 1);

                RaisePropertyChanged(nameof(DisplayedNotificationList));
                RaisePropertyChanged(nameof(CanLoadMoreNotifications));
                RaisePropertyChanged(nameof(ListViewHeight));

                IsBusyNotifications = false;
            });
        }

        /// <summary>
        /// Adds or removes the short-name height for the current widget count, using the same steps
        /// as LoadWidgetsAsync: 20 for one to three widgets, 35 for four to six, 55 otherwise.
        /// </summary>
        private void RecalculateCarouselViewHeight(bool isShortnameVisible)
        {
            if (WidgetList != null)
            {
                if (WidgetList.Count <= 3 && WidgetList.Count > 0)
                {
                    if (isShortnameVisible)
                    {
                        CarouselViewHeight = CarouselViewHeight + 20;
                    }
                    else
                    {
                        CarouselViewHeight = CarouselViewHeight - 20;
                    }
                }
                else if (WidgetList.Count < 7 && WidgetList.Count > 3)
                {
                    if (isShortnameVisible)
                    {
                        CarouselViewHeight = CarouselViewHeight + 35;
                    }
                    else
                    {
                        CarouselViewHeight = CarouselViewHeight - 35;
                    }
                }
                else
                {
                    if (isShortnameVisible)
                    {
                        CarouselViewHeight = CarouselViewHeight + 55;
                    }
                    else
                    {
                        CarouselViewHeight = CarouselViewHeight - 55;
                    }
                }
            }
        }

        /// <summary>
        /// Shows an action sheet with profile and logout entries, plus the invite entry only for
        /// users whose group has Admin set. The chosen text is compared with the same resource
        /// strings to pick a branch. Cancel returns the cancel text and dismissing returns null;
        /// neither matches a branch, so nothing happens.
        /// </summary>
        async void DisplayOptions()
        {
            List<string> options = new List<string>();
            options.Add(AppResources.mein_profil_anzeigen);

            if (CurrentUserinfoManager.Instance.CurrentUserinfo?.Group?.Admin == true)
            {
                options.Add(AppResources.benutzer_einladen);
            }

            options.Add(AppResources.ausloggen);

            string action = await _dialogService.DisplayActionSheetAsync(AppResources.aktion_auswaehlen,
                AppResources.abbrechen, null, options.ToArray());
            if (action != null)
            {
                if (action.Equals(AppResources.mein_profil_anzeigen))
                {
                    var parameters = new NavigationParameters();
                    parameters.Add("PARAM_USERINFO", CurrentUserManager.Instance.CurrentUser);
                    await _navigationService.NavigateAsync("UserInformationPage", parameters);
                }

                else if (action.Equals(AppResources.benutzer_einladen))
                {
                    // Without an internet connection, inviting is blocked by an alert before any
                    // navigation happens.
                    if (!CommonUtils.isInternetAvailable())
                    {
                        await _dialogService.DisplayAlertAsync(AppResources.achtung, AppResources.keine_internetverbindung, "OK");
                        return;
                    }
                    await _navigationService.NavigateAsync("InviteContactsPage");
                }
                else if (action.Equals(AppResources.ausloggen))
                {
                    // IsReLogin is set and Logout is broadcast before the modal navigation to
                    // MainPage, so listeners run ahead of the page change.
                    _logoutManager.IsReLogin = true;
                    MessagingCenter.Send(this, "Logout");
                    var parameters = new NavigationParameters();
                    parameters.Add(NAVPARAMKEY_LOGOUT, null);

                    await _navigationService.NavigateAsync("MainPage", parameters, useModalNavigation: true, true);
                }
            }
        }

        async void OnSearchClicked()
        {
            await _navigationService.NavigateAsync("AllgemeineKontaktePage");
        }

        public async void OnChat()
        {
            await _navigationService.NavigateAsync("ChatsPhonePage");
        }

        #endregion

        /// <summary>
        /// Fetches the user's widgets, sets their badges from the current notifications, fills in
        /// the latest news title, then sizes and fills the carousel. IsWidgetsLoaded is reset first
        /// and only SetWidgetCarouselSource sets it again, so a failed load keeps the
        /// empty-notifications state hidden. WidgetsLoaded is sent from finally, so listeners hear
        /// about every attempt, including failed ones. Errors are logged and mark the widgets as
        /// not found.
        /// </summary>
        public async Task LoadWidgetsAsync()
        {
            try
            {
                IsWidgetsLoaded = false;
                IsBusy = true;
                // Assigning through the WidgetList setter stores the list in WidgetListManager and
                // sets each widget's margin.
                WidgetList = await _widgetRestful.GetAllWidgetsForUser();

                if (WidgetList != null)
                {
                    DetermineAndSetAllWidgetBadges();
                    UpdateDashboardBadgeCount();

                    if (WidgetList.Count > 0)
                    {
                        // The news title lookup runs only when a widget with the InterneNews id is
                        // present. SetNewsWidgetTitle relies on this because it uses First, which
                        // throws when nothing matches.
                        if (IsIntranetNewsWidgetAdded(WidgetList))
                        {
                            string latestNewsTitle =
                                await _sqliteHelper.GetLatestNewsTitle(currentUser.organisation.id.ToString());

                            if (!string.IsNullOrEmpty(latestNewsTitle))
                            {
                                SetNewsWidgetTitle(latestNewsTitle);
                            }
                        }

                        // The height follows the number of carousel rows and is derived from the
                        // screen width. Example with ScreenWidth 360: one to three widgets give
                        // 360 / 3 + 5 = 125, four to six give 360 × 2 / 3 + 10 = 250, and more
                        // give 375. The first widget's IsShortNameVisible adds 20, 35 or 55, the
                        // same steps RecalculateCarouselViewHeight applies later.
                        if (WidgetList.Count <= 3 && WidgetList.Count > 0)
                        {
                            CarouselViewHeight = (App.ScreenWidth / 3) + 5;


                            if (WidgetList.FirstOrDefault().IsShortNameVisible)
                            {
                                CarouselViewHeight = CarouselViewHeight + 20;
                            }
                        }
                        else if (WidgetList.Count < 7 && WidgetList.Count > 3)
                        {
                            CarouselViewHeight = App.ScreenWidth * 2 / 3 + 10;

                            if (WidgetList.FirstOrDefault().IsShortNameVisible)
                            {
                                CarouselViewHeight = CarouselViewHeight + 35;
                            }
                        }
                        else
                        {
                            CarouselViewHeight = App.ScreenWidth + 15;
                            if (WidgetList.FirstOrDefault().IsShortNameVisible)
                            {
                                CarouselViewHeight = CarouselViewHeight + 55;
                            }
                        }

                        IsWidgetsFound = true;
                    }
                    else
                        IsWidgetsFound = false;

                    // Runs for an empty list too, which yields one empty page and marks the
                    // widgets as loaded.
                    SetWidgetCarouselSource();
                }
                else
                {
                    IsWidgetsFound = false;
                }
            }
            catch (Exception e)
            {
                _mitaroLogger.Error(e.Message, e);
                IsWidgetsFound = false;
            }
            finally
            {
                MessagingCenter.Send(this, "WidgetsLoaded");
            }
        }

        private void SetNewsWidgetTitle(string newsTitle)
        {
            var intranetNewsWidget = WidgetList.Where(w => w.id.Equals(WidgetIdEnm.InterneNews.Name)).First();
            intranetNewsWidget.IsWidgetIconVisible = false;
            intranetNewsWidget.LatestNewsTitleText = newsTitle;
        }

        private bool IsIntranetNewsWidgetAdded(ObservableCollection<WidgetDto> widgetList)
        {
            return widgetList.Any(widget => widget.id.Equals(WidgetIdEnm.InterneNews.Name));
        }

        /// <summary>
        /// Splits WidgetList into pages of _numberOfWidgetsPerPage; the page count is (Count − 1) /
        /// 9 + 1 with integer division. Example with 20 widgets: 3 pages holding indices 0–8, 9–17
        /// and 18–19, the last page stopping at Count − 1. An empty list gives (−1) / 9 + 1 = 1,
        /// because C# division truncates toward zero, so one empty page is produced. Null entries
        /// are skipped, so a page can hold fewer than nine widgets.
        /// </summary>
        private void SetWidgetCarouselSource()
        {
            var widgetCarouselSource = new ObservableCollection<WidgetContainer>();

            var maxContNumberWithinCarousel = (WidgetList.Count - 1) / _numberOfWidgetsPerPage + 1;
            int maxContNumber;

            for (var j = 0; j < maxContNumberWithinCarousel; j++)
            {
                var container = new WidgetContainer();
                container.WidgetsInContainer = new ObservableCollection<WidgetDto>();

                if (j * _numberOfWidgetsPerPage + _numberOfWidgetsPerPage > WidgetList.Count)
                    maxContNumber = WidgetList.Count - 1;
                else
                {
                    maxContNumber = (j + 1) * _numberOfWidgetsPerPage - 1;
                }


                for (var i = j * _numberOfWidgetsPerPage; i <= maxContNumber; i++)
                {
                    if (WidgetList[i] != null)
                        container.WidgetsInContainer.Add(WidgetList[i]);
                }

                widgetCarouselSource.Add(container);

                // Set inside the loop. The page count is at least one for any list size, so this
                // runs on every call.
                IsWidgetsLoaded = true;
            }

            // The finished collection is assigned once, so bindings see a single replacement
            // rather than pages being added one by one.
            WidgetCarouselSource = widgetCarouselSource;
        }

        /// <summary>
        /// Deletes one notification. For a chat notification the user is first asked whether its
        /// messages count as read; only the yes answer marks them read, and the notification is
        /// deleted whatever the answer. The item leaves the local lists before the server call.
        /// Chat deletions skip the UpdateAppBadgeCount message, and the dashboard and widget badges
        /// are recounted from what remains.
        /// </summary>
        public async void OnDeleteNotificationClicked(NotificationDataDto notificationDataDto)
        {
            try
            {
                var _isChat = false;
                if (notificationDataDto.Category == NotificationCategoryEnm.Chat.Name)
                {
                    _isChat = true;

                    string action = await _dialogService.DisplayActionSheetAsync(AppResources.chat_messages_read,
                        AppResources.ja, AppResources.nein);

                    if (action != null)
                    {
                        if (action.Equals(AppResources.ja))
                        {
                            SetReadMessages(notificationDataDto);
                        }
                    }
                }

                NotificationsList.Remove(notificationDataDto);
                if (NotificationsList.Count == 0)
                    IsNotificationsFound = false;

                RaisePropertyChanged(nameof(NotificationsList));
                await _chatRestful.DeleteNotification(notificationDataDto.Id);

                if (!_isChat)
                {
                    MessagingCenter.Send(this, "UpdateAppBadgeCount");
                }

                if (DisplayedNotificationList != null && DisplayedNotificationList.Contains(notificationDataDto))
                {
                    DisplayedNotificationList.Remove(notificationDataDto);
                }

                RaisePropertyChanged(nameof(ListViewHeight));
                UpdateDashboardBadgeCount();
                UpdateWidgetBadgeCount(notificationDataDto.Category);
            }
            catch (Exception e)
            {
                _mitaroLogger.Error(e.Message, e);
            }
        }

        /// <summary>
        /// Deletes every notification after one confirmation. Nothing happens if the list is empty,
        /// or if the user cancels or dismisses the sheet and null comes back.
        /// </summary>
        public async void DeleteAllNotifications()
        {
            try
            {
                // Only chat notifications raise the question whether their messages count as read;
                // without them, all are deleted as with "unread". Both choices then empty the local
                // lists below.
                if (NotificationsList.Any())
                {
                    string action = NotificationsList.Any(n => n.Category == NotificationCategoryEnm.Chat.Name)
                        ? await _dialogService.DisplayActionSheetAsync(AppResources.all_chats_messages_read,
                        null, null, AppResources.ja_chatnachrichten_ungelesen, AppResources.ja_chatnachrichten_gelesen, AppResources.abbrechen)
                        : AppResources.ja_chatnachrichten_ungelesen;

                    if (action != null)
                    {
                        if (!action.Equals(AppResources.abbrechen))
                        {
                            // The read choice broadcasts ReadAllMessages and issues one server
                            // delete per notification.
                            if (action.Equals(AppResources.ja_chatnachrichten_gelesen))
                            {
                                ReadAllMessages();

                                foreach (var notification in NotificationsList)
                                    _chatRestful.DeleteNotification(notification.Id);
                            }

                            // The unread choice sends UpdateAppBadgeCount once for each non-chat
                            // notification, blanks every widget badge, and removes all
                            // notifications on the server with a single call. Example: 3 task and
                            // 2 chat notifications send 3 messages.
                            if (action.Equals(AppResources.ja_chatnachrichten_ungelesen))
                            {
                                var numberOfChatNotifications = NotificationsList.Count(n => n.Category != NotificationCategoryEnm.Chat.Name);

                                for (int i = 0; i < numberOfChatNotifications; i++)
                                {
                                    MessagingCenter.Send(this, "UpdateAppBadgeCount");
                                }

                                if (WidgetList != null)
                                {
                                    foreach (var widget in WidgetList)
                                        widget.WidgetBadgeCount = "";
                                }


                                await _chatRestful.DeleteAllNotifications();
                            }


                            // Both choices end here. The shared and displayed lists are emptied in
                            // place, and the derived properties are raised by hand because
                            // clearing in place does not go through the setters.
                            CommonUtils.clearCollection(NotificationsList);
                            CommonUtils.clearCollection(DisplayedNotificationList);
                            IsNotificationsFound = false;
                            RaisePropertyChanged(nameof(NotificationsList));
                            RaisePropertyChanged(nameof(CanLoadMoreNotifications));
                            RaisePropertyChanged(nameof(ListViewHeight));

                            // With the list now empty, this sends a dashboard badge count of 0.
                            UpdateDashboardBadgeCount();
                        }
                    }
                }
            }
            catch (Exception e)
            {
                _mitaroLogger.Error(e.Message, e);
            }
        }

        /// <summary>
        /// Marks one chat's messages read through the websocket manager and broadcasts
        /// NotificationReadMessages with the chat id. Nothing happens when the first action or its
        /// Data is missing.
        /// </summary>
        private void SetReadMessages(NotificationDataDto notificationDataDto)
        {
            var action = notificationDataDto.ActionsList?.FirstOrDefault();
            if (action?.Data != null)
            {
                var chatDto = JsonConvert.DeserializeObject<ActionChatDto>(action.Data.ToString());

                if (chatDto != null)
                {
                    _websocketManager.ReadMessage(chatDto.chatId);
                    Xamarin.Forms.MessagingCenter.Send(this, "NotificationReadMessages", chatDto.chatId);
                }
            }
        }

        /// <summary>
        /// Only broadcasts ReadAllMessages; this class does nothing else for it.
        /// </summary>
        private void ReadAllMessages()
        {
            Xamarin.Forms.MessagingCenter.Send(this, "ReadAllMessages");
        }

        /// <summary>
        /// Counts the non-chat notifications (Sum(x =&gt; 1) equals Count) and sends the count as a
        /// long with BindableBase as the sender type, so a subscriber must register for
        /// &lt;BindableBase, long&gt; to receive it. Example: 4 tasks, 2 news and 5 chats send 6.
        /// </summary>
        private void UpdateDashboardBadgeCount()
        {
            var intNotChatLength = NotificationsList.Where(n => n.Category != NotificationCategoryEnm.Chat.Name)
                .Sum(x => 1);
            MessagingCenter.Send<BindableBase, long>(this, "DASHBOARD_UPDATE_BADGE_COUNT", intNotChatLength);
        }

        /// <summary>
        /// Recounts a badge only for the Task and News categories, from the full remaining list
        /// rather than by decrement. Example: with 3 task notifications and one deleted, the
        /// Aufgaben widget badge becomes "2". Any other category, or a missing matching widget,
        /// changes nothing.
        /// </summary>
        private void UpdateWidgetBadgeCount(string widgetCategory)
        {
            if (WidgetList != null)
            {
                if (widgetCategory == NotificationCategoryEnm.Task.Name)
                {
                    var widgetTasks =
                        WidgetList.FirstOrDefault(w => w.id == WidgetIdEnm.Aufgaben.Name);

                    if (widgetTasks != null)
                    {
                        var taskCount =
                            NotificationsList.Where(n => n.Category == NotificationCategoryEnm.Task.Name)
                                .Sum(x => 1);

                        widgetTasks.WidgetBadgeCount = taskCount.ToString();
                    }
                }

                if (widgetCategory == NotificationCategoryEnm.News.Name)
                {
                    var wisgetNews =
                        WidgetList.FirstOrDefault(w =>
                            w.id == WidgetIdEnm.InterneNews.Name);

                    if (wisgetNews != null)
                    {
                        var newsCount =
                            NotificationsList.Where(n => n.Category == NotificationCategoryEnm.News.Name)
                                .Sum(x => 1);

                        wisgetNews.WidgetBadgeCount = newsCount.ToString();
                    }
                }
            }
        }

        /// <summary>
        /// Raises the cap by _intervallLaden, e.g. from 20 to 40, and rebuilds the window.
        /// </summary>
        public void LoadMore()
        {
            _maxNumberOfNotifications = _maxNumberOfNotifications + _intervallLaden;
            BuildDisplayedNotificationList();
        }

        #region set Position

        /// <summary>
        /// Hides every other widget in WidgetList and shows its placeholder instead. The selected
        /// widget's own flags are left as they are.
        /// </summary>
        public void SetSelectedWidgetDto(WidgetDto widgetDto)
        {
            foreach (var wdto in WidgetList)
            {
                if (wdto != widgetDto)
                {
                    wdto.IsVisible = false;
                    wdto.IsPlaceholderVisible = true;
                }
            }

            SelectedWidgetDto = widgetDto;
        }

        #endregion

        /// <summary>
        /// Records the widget in WidgetUsageManager once, since Contains prevents duplicates. It
        /// sends NewsWidgetTabbed for the news widget, makes the widget current and moves
        /// PositionWidget to its index in WidgetList, which is -1 if the widget is not there.
        /// </summary>
        public void WidgetTapped(WidgetDto widgetDto)
        {
            if (!WidgetUsageManager.Instance.WidgetList.Contains(widgetDto))
                WidgetUsageManager.Instance.WidgetList.Add(widgetDto);

            if (widgetDto.id.Equals(WidgetIdEnm.InterneNews.Name))
            {
                MessagingCenter.Send(this, "NewsWidgetTabbed");
            }

            CurrentWidgetManager.Instance.CurrentWidget = widgetDto;
            PositionWidget = WidgetList.IndexOf(widgetDto);
        }

        /// <summary>
        /// Opens what a notification points to, then removes it. A chat notification sends
        /// DashboardChatTapped and switches to the chats tab; a task opens the task widget's url
        /// with a task route; news opens an article page titled with the news widget's name. Some
        /// cases return early and keep the notification: a chat not found locally, or a task or
        /// news payload that parses to null or an empty list. A missing task or news widget shows
        /// an alert, but the notification is still removed, as are notifications of any other
        /// category.
        /// </summary>
        public async Task NotificationTapped(NotificationDataDto notificationDataDto)
        {
            try
            {
                var _isChat = false;

                if (notificationDataDto?.ActionsList?.FirstOrDefault() != null)
                {
                    var action = notificationDataDto.ActionsList?.FirstOrDefault();

                    if (action != null)
                    {
                        if (notificationDataDto.Category == NotificationCategoryEnm.Chat.Name)
                        {
                            _isChat = true;

                            if (action.Data != null)
                            {
                                var chatDto = JsonConvert.DeserializeObject<ActionChatDto>(
                                    action.Data.ToString());

                                if (chatDto != null)
                                {
                                    // The chat is looked up in local storage, not on the server.
                                    var chat = await _localDataManager.getChatById(chatDto.chatId);

                                    if (chat != null)
                                    {
                                        var parameters = new NavigationParameters();
                                        parameters.Add("PARAM_CHAT", chat);
                                        MessagingCenter.Send<BindableBase, NavigationParameters>(this, "DashboardChatTapped", parameters);

                                        // Only the topmost modal page is checked; if it is not an
                                        // AppTabbedPage, the message is still sent but no tab
                                        // changes. The foreach casts every child to
                                        // OneNavigationPage, so any other page type there throws
                                        // and ends in the catch below.
                                        var appTabbedPage = Application.Current.MainPage.Navigation.ModalStack
                                            .LastOrDefault() as AppTabbedPage;

                                        if (appTabbedPage != null)
                                        {
                                            foreach (OneNavigationPage page in appTabbedPage.Children)
                                            {
                                                if (page.Title == AppResources.chats)
                                                {
                                                    appTabbedPage.CurrentPage = page;
                                                }
                                            }
                                        }
                                    }
                                    else
                                    {
                                        return;
                                    }
                                }
                            }
                        }
                        else if (notificationDataDto.Category == NotificationCategoryEnm.Task.Name)
                        {
                            if (action.Data != null)
                            {
                                var widgetTaskList = WidgetList.FirstOrDefault(w => w.id == WidgetIdEnm.Aufgaben.Name);

                                if (widgetTaskList != null)
                                {
                                    var actionTaskDto =
                                        JsonConvert.DeserializeObject<ActionTaskDto>(action.Data.ToString());

                                    if (actionTaskDto != null)
                                    {
                                        NavigationParameters navigationParameters = new NavigationParameters();
                                        // The task id is appended as a route fragment after the
                                        // widget's own url.
                                        navigationParameters.Add("NAVPARAMKEY_URL", widgetTaskList.url + $"#!/task/{actionTaskDto.Id}/view");

                                        await _navigationService.NavigateAsync("WebViewPage", navigationParameters);
                                    }
                                    else
                                    {
                                        return;
                                    }
                                }
                                else
                                {
                                    await _dialogService.DisplayAlertAsync(
                                        AppResources.widget_aufgaben_benoetigt_title,
                                        AppResources.widget_aufgaben_benoetigt_message,
                                        AppResources.abbrechen);
                                }
                            }
                        }
                        else if (notificationDataDto.Category == NotificationCategoryEnm.News.Name)
                        {
                            if (action.Data != null)
                            {
                                var newsWidget = WidgetList.FirstOrDefault(w => w.id == WidgetIdEnm.InterneNews.Name);
                                
                                if (newsWidget != null)
                                {
                                    // News Data is a JSON array, and only its first entry's
                                    // Article_Id is used.
                                    var actionNewsDto = JsonConvert.DeserializeObject<List<ActionNewsDto>>(action.Data.ToString());

                                    if (actionNewsDto?.Count > 0)
                                    {
                                        var actionNews = actionNewsDto.FirstOrDefault();

                                        if (actionNews != null)
                                        {
                                            var navigationParameters = new NavigationParameters();
                                            navigationParameters.Add("NAVPARAMKEY_URL", "https://portal.example/#/app/intranet-news//" + actionNews.Article_Id);
                                            navigationParameters.Add("NAVPARAMKEY_TITLE", newsWidget.WidgetName);
                                            await _navigationService.NavigateAsync("WebViewPage", navigationParameters);
                                        }
                                        else
                                        {
                                            return;
                                        }
                                    }
                                    else
                                    {
                                        return;
                                    }
                                }
                                else
                                {
                                    await _dialogService.DisplayAlertAsync(
                                        AppResources.widget_internenews_benoetigt_title,
                                        AppResources.widget_internenews_benoetigt_message,
                                        AppResources.abbrechen);
                                }
                            }
                        }
                    }
                }

                // DisplayedNotificationList is used without a null check, so
                // BuildDisplayedNotificationList must already have created it.
                NotificationsList.Remove(notificationDataDto);
                DisplayedNotificationList.Remove(notificationDataDto);
                UpdateDashboardBadgeCount();
                UpdateWidgetBadgeCount(notificationDataDto.Category);
                // Removing a tapped item shrinks the visible window by one. The item at index
                // _maxNumberOfNotifications - 1 is the first one still hidden, so it is appended to
                // keep the window full. Example: with a cap of 20 and 25 items, 24 remain after
                // removal and item 19 is shown.
                if (NotificationsList.Count >= _maxNumberOfNotifications)
                {
                    DisplayedNotificationList.Add(NotificationsList[_maxNumberOfNotifications - 1]);
                }

                RaisePropertyChanged(nameof(DisplayedNotificationList));
                RaisePropertyChanged(nameof(CanLoadMoreNotifications));
                RaisePropertyChanged(nameof(ListViewHeight));

                if (NotificationsList.Count == 0)
                    IsNotificationsFound = false;

                // The server delete comes after the local updates, so the list and badges change
                // even if this call fails; the failure is only logged.
                await _chatRestful.DeleteNotification(notificationDataDto.Id);


                if (!_isChat)
                {
                    MessagingCenter.Send(this, "UpdateAppBadgeCount");
                }
            }
            catch (Exception e)
            {
                _mitaroLogger.Error(e.Message, e);
            }
        }


        /// <summary>
        /// Finds the widget by id so the flag is set on the instance held in WidgetList, which may
        /// differ from the one passed in.
        /// </summary>
        public void OnNavigating(WidgetDto widgetDto)
        {
            if (WidgetList != null)
            {
                var foundWidget = WidgetList.FirstOrDefault(x => x.id == widgetDto.id);

                if (foundWidget != null)
                    foundWidget.IsBusy = true;
            }
        }

        /// <summary>
        /// Clears the busy flag set by OnNavigating, matching the widget by id in the same way.
        /// </summary>
        public void OnNavigated(WidgetDto widgetDto)
        {
            if (WidgetList != null)
            {
                var foundWidget = WidgetList.FirstOrDefault(x => x.id == widgetDto.id);

                if (foundWidget != null)
                    foundWidget.IsBusy = false;
            }
        }

        public void OnNavigatedFrom(INavigationParameters parameters)
        {
        }

        /// <summary>
        /// Shows the notification busy state, waits about a second, then rebuilds the window.
        /// BuildDisplayedNotificationList clears IsBusyNotifications when it finishes on the main
        /// thread. Because this is async void, errors are only logged.
        /// </summary>
        public async void OnNavigatedTo(INavigationParameters parameters)
        {
            try
            {
                IsBusyNotifications = true;
                await Task.Delay(1000);

                if (NotificationsList?.Count > 0)
                {
                    IsNotificationsFound = true;
                    RaisePropertyChanged(nameof(CanLoadMoreNotifications));
                }



                BuildDisplayedNotificationList();
            }
            catch (Exception e)
            {
                _mitaroLogger.Error(e.Message, e);
            }
        }

        /// <summary>
        /// Sets both widget badges at once from the full notification list, using the same counts
        /// UpdateWidgetBadgeCount uses per category. WidgetList and NotificationsList must be
        /// non-null here; LoadWidgetsAsync calls this only after checking WidgetList.
        /// </summary>
        private void DetermineAndSetAllWidgetBadges()
        {
            var widgetTasks =
                WidgetList.FirstOrDefault(w => w.id == WidgetIdEnm.Aufgaben.Name);

            if (widgetTasks != null)
            {
                var taskCount =
                    NotificationsList.Where(n => n.Category == NotificationCategoryEnm.Task.Name)
                        .Sum(x => 1);

                widgetTasks.WidgetBadgeCount = taskCount.ToString();
            }

            var wisgetNews =
                WidgetList.FirstOrDefault(w =>
                    w.id == WidgetIdEnm.InterneNews.Name);

            if (wisgetNews != null)
            {
                var newsCount =
                    NotificationsList.Where(n => n.Category == NotificationCategoryEnm.News.Name)
                        .Sum(x => 1);

                wisgetNews.WidgetBadgeCount = newsCount.ToString();
            }
        }

        public void OnNavigatingTo(INavigationParameters parameters)
        {
        }
    }
}
