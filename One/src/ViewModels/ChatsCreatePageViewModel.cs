/*
 * Backs a page that lists the other users so the current user can start a one-to-one chat or open
 * a group-creation page. OnNavigatedTo fills the list from the local store through
 * RefreshLocalData, which drops the current user and puts group-creation rows at the top. A
 * refresh fetches user information over REST, then asks for contacts over the websocket. The
 * GET_USERS reply arrives through OnWebsocketProcessMessage and reloads the local list. Picking a
 * user sends a chat-create request, and the CHAT_CREATE reply navigates back with the new chat.
 * Websocket events reach this class only between OnAppearing and OnDisappearing.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using Mitaro3Toolkit;
using Prism.Commands;
using Prism.Events;
using Prism.Logging;
using Prism.Mvvm;
using Prism.Navigation;
using Prism.Services;
using Xamarin.Forms;

namespace One.ViewModels
{
    public class ChatsCreatePageViewModel : BindableBase, INavigationAware, IPageNavigationAware
    {
        #region NavigationParameterKeys

        public const string NAVPARAMKEY_GOBACK = "NAVPARAMKEY_GOBACK";
        /// <summary>
        /// Keys for the parameters handed back to the previous page after a chat is created;
        /// OnNavigatedTo also checks them so it can pass them one step further back.
        /// </summary>
        public const string NAVPARAMKEY_IS_CHAT_CREATED = "NAVPARAMKEY_IS_CHAT_CREATED";
        public const string NAVPARAMKEY_CREATED_CHAT = "NAVPARAMKEY_CREATED_CHAT";

        #endregion

        private IMitaroLogger _mitaroLogger;
        private INavigationService _navigationService;

        private IWebsocketManager _websocketManager;
        private IEventAggregator _eventAggregator;
        private bool _isRefreshing;
        public DelegateCommand _refreshDataCommand;
        private RemoteDataManager _remoteDataManager;
        private ILocalDataManager _localDataManager;
        ObservableCollection<UserDto> _users;
        IChatRestful _chatRestful;
        IPageDialogService _dialogService;
        ChatDto _createdChatDto;
        readonly IChatManager _chatManager;
        ICurrentUserManager _currentUserManager;
        IUserinfoManager _userinfoManager;
        private string _suchtext;

        #region RegionForDataRelatedMessages

        private bool _isNoResults;
        private bool _isBusy;

        /// <summary>
        /// Changing IsBusy also raises a change for IsListViewEnabled, because that value is
        /// computed from IsBusy and has no setter of its own.
        /// </summary>
        public bool IsBusy
        {
            get => _isBusy;
            set
            {
                if (_isBusy == value)
                    return;

                SetProperty(ref _isBusy, value);
                RaisePropertyChanged(nameof(IsListViewEnabled));
            }
        }

        /// <summary>
        /// Disables the list while a selection is being handled, so a second tap can't start
        /// another chat or navigation before the first completes.
        /// </summary>
        public bool IsListViewEnabled => !IsBusy;

        public bool IsNoResults
        {
            get => _isNoResults;
            set
            {
                if (_isNoResults == value)
                    return;

                SetProperty(ref _isNoResults, value);
            }
        }

        #endregion

        public bool IsRefreshing
        {
            get => _isRefreshing;
            set
            {
                if (_isRefreshing == value)
                    return;

                SetProperty(ref _isRefreshing, value);
            }
        }


        private bool _isDataNotAvailable;

        public bool IsDataNotAvailable
        {
            get => _isDataNotAvailable;
            set
            {
                if (_isDataNotAvailable == value)
                    return;

                SetProperty(ref _isDataNotAvailable, value);
            }
        }

        /// <summary>
        /// ObservableCollection does not override Equals, so this is a reference check: only
        /// assigning a different collection instance raises a change.
        /// </summary>
        public ObservableCollection<UserDto> Users
        {
            get => _users;
            set
            {
                if (Equals(Users, value))
                    return;

                SetProperty(ref this._users, value);
            }
        }

        /// <summary>
        /// An ordinal comparison means a change in letter case alone still counts as a new value.
        /// </summary>
        public string Suchtext
        {
            get => _suchtext;
            set
            {
                if (string.Equals(_suchtext, value, StringComparison.Ordinal))
                    return;

                SetProperty(ref _suchtext, value);
            }
        }

        public DelegateCommand _onSearchClickedCommand;
        public bool _isSearchBarVisible;

        public bool IsSearchBarVisible
        {
            get => _isSearchBarVisible;
            set
            {
                if (_isSearchBarVisible == value)
                    return;

                SetProperty(ref this._isSearchBarVisible, value);
            }
        }

        public DelegateCommand OnSearchClickedCommand
        {
            get => _onSearchClickedCommand;
            set
            {
                if (Equals(_onSearchClickedCommand, value))
                    return;

                SetProperty(ref this._onSearchClickedCommand, value);
            }
        }

        public DelegateCommand<string> _onSearchTextEnterCommand;

        public DelegateCommand<string> OnSearchTextEnterCommand
        {
            get => _onSearchTextEnterCommand;
            set
            {
                if (Equals(OnSearchTextEnterCommand, value))
                    return;

                SetProperty(ref this._onSearchTextEnterCommand, value);
            }
        }

        public DelegateCommand _onBackClickedCommand;

        public DelegateCommand OnBackClickedCommand
        {
            get => _onBackClickedCommand;
            set
            {
                if (Equals(_onBackClickedCommand, value))
                    return;

                SetProperty(ref this._onBackClickedCommand, value);
            }
        }

        public DelegateCommand RefreshDataCommand
        {
            get => _refreshDataCommand;
            set
            {
                if (Equals(_refreshDataCommand, value))
                    return;

                SetProperty(ref _refreshDataCommand, value);
            }
        }

        /// <summary>
        /// The websocket, REST, dialog and navigation services are injected, while the chat,
        /// current-user and user-info managers are shared singleton instances.
        /// </summary>
        public ChatsCreatePageViewModel(
            ILoggerFacade mitaroLogger,
            INavigationService navigationService,
            IWebsocketManager websocketManager,
            IEventAggregator eventAggregator, 
            IChatRestful chatRestful, 
            IPageDialogService dialogService)
        {
            // Assumes the injected logger is an MitaroLogger; any other ILoggerFacade fails this
            // cast.
            _mitaroLogger = ((MitaroLogger) mitaroLogger).getLogger();
            _navigationService = navigationService;
            _websocketManager = websocketManager;
            _eventAggregator = eventAggregator;
            _dialogService = dialogService;
            _chatRestful = chatRestful;

            RefreshDataCommand = new DelegateCommand(RefreshRemoteData);

            OnSearchClickedCommand = new DelegateCommand(OnSearchClicked);
            OnSearchTextEnterCommand = new DelegateCommand<string>(OnSearchTextEntered);

            OnBackClickedCommand = new DelegateCommand(OnBackClicked);

            // Replies to the contact request sent through this manager are handled as
            // WebsocketProcessMessage events in OnWebsocketProcessMessage.
            _remoteDataManager = new RemoteDataManager(_websocketManager, _eventAggregator, _mitaroLogger);
            _localDataManager = new SqliteLocalDataManager(_mitaroLogger);
            _chatManager = ChatManager.Instance;
            _currentUserManager = CurrentUserManager.Instance;
            _userinfoManager = UserinfoManager.Instance;

            // A "RefreshRemoteUsers" message from App starts a full remote refresh, while the two
            // organisation messages below only reload the local store.
            MessagingCenter.Subscribe<App>(this, "RefreshRemoteUsers", (sender) =>
            {
                RefreshRemoteData();
            });

            MessagingCenter.Subscribe<Application>(this, "USER_TO_ORGANISATION_ADDED", (sender) =>
            {
                RefreshLocalData();
            });

            MessagingCenter.Subscribe<Application>(this, "USER_REMOVED_FROM_ORGANISATION", (sender) =>
            {
                RefreshLocalData();
            });
        }

        /// <summary>
        /// Handles websocket replies by event name and ignores events of any other name. It is
        /// subscribed in OnAppearing and unsubscribed in OnDisappearing.
        /// </summary>
        public async void OnWebsocketProcessMessage(AntwortDto antwortDto)
        {
            if (antwortDto.socketevent == SocketEventsEnm.GET_USERS.Name)
            {
                // The GET_USERS reply ends the refresh started in RefreshRemoteData.
                // RefreshLocalData then sets IsRefreshing again while it reloads the local list.
                IsRefreshing = false;
                RefreshLocalData();
            }

            else if (antwortDto.socketevent == SocketEventsEnm.CHAT_CREATE.Name)
            {
                // The extra "NAVPARAMKEY_REFRESH" entry goes back with the created-chat flag, so
                // the previous page receives both.
                var parameters = new NavigationParameters();
                parameters.Add("NAVPARAMKEY_REFRESH", true);
                parameters.Add(NAVPARAMKEY_IS_CHAT_CREATED, true);

                Device.BeginInvokeOnMainThread(async () =>
                {
                    // The created chat is parsed before GoBackAsync so that it is part of the
                    // parameters. IsBusy, set in OnListItemSelected, is cleared only after the
                    // navigation back completes.
                    _createdChatDto = await JsonParser.ParseChatDtoAsync(antwortDto.data.ToString());
                    parameters.Add(NAVPARAMKEY_CREATED_CHAT, _createdChatDto);

                    try
                    {
                        await _navigationService.GoBackAsync(parameters);
                        IsBusy = false;
                    }
                    catch (Exception exception)
                    {
                        _mitaroLogger.Error(exception.Message, exception);
                    }
                });
                
            }
            else if(antwortDto.socketevent == SocketEventsEnm.USERSTATUS_CHANGED.Name)
            {
                // A status change updates the matching listed user in place. Users is matched by
                // openId, and a null Users list is skipped through the null-conditional operator.
                var userStatusDto = await JsonParser.ParseUserStatusDtoAsync(antwortDto.data.ToString());

                if(userStatusDto != null)
                {
                    var user = Users?.FirstOrDefault(u => u.openId == userStatusDto.OpenId);

                    if (user != null)
                    {
                        // Both the user and its userinfoDto get the new state on the main thread,
                        // so bound views update from the UI thread.
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            user.status = userStatusDto.State;
                            user.userinfoDto.Status = userStatusDto.State;
                        });
                    }
                }
            }
        }

        /// <summary>
        /// Reloads the list from the local store on the main thread and shows the refresh indicator
        /// until loading is done.
        /// </summary>
        async void RefreshLocalData()
        {
            IsRefreshing = true;

            Device.BeginInvokeOnMainThread(async () =>
            {
                var users = await _localDataManager.getAllUsers();
                // A new collection replaces the old one, so bindings see one property change
                // instead of many item inserts. The current user is left out, as in OnTextChanged.
                Users = new ObservableCollection<UserDto>(users.Where(u => u.openId != _currentUserManager.CurrentUser.openId).ToList());

                // Computed before AddGroupElements runs, so the flag reflects only real users and
                // not the group-creation rows.
                IsDataNotAvailable = !DataListChecker.CheckForExistingData(Users);
                AddGroupElements();

                IsRefreshing = false;
            });
            
        }

        /// <summary>
        /// Without internet it shows a message bar, stops the refresh indicator and returns.
        /// Otherwise it stores fresh user information in the shared manager, refreshes statuses and
        /// requests contacts. IsRefreshing is left set here; the GET_USERS reply clears it.
        /// </summary>
        async void RefreshRemoteData()
        {
            if (!CommonUtils.isInternetAvailable())
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    Mitaro3Toolkit.DependencyServiceManager.DependencyService.Get<IMessageBar>().showMessage(AppResources.achtung, AppResources.keine_internetverbindung, MessageTypeEnm.Alert);

                    IsRefreshing = false;
                });

                return;
            }

            _userinfoManager.UserinfoDtos = await _chatRestful.getUserinformation();
            _userinfoManager.RefreshUserStatus();

            _remoteDataManager.requestContacts();

            
        }

        /// <summary>
        /// Adds selectable rows for creating groups, but only when at least one user is listed.
        /// Each row is inserted at index 0, so "Neue Gruppe" ends up above "Neues Übergabebuch".
        /// Example: three users and hasUebergabebuch true give five rows: Neue Gruppe, Neues
        /// Übergabebuch, then the three users.
        /// </summary>
        void AddGroupElements()
        {
            if(Users == null)
            {
                Users = new ObservableCollection<UserDto>();
            }

            if(Users.Count > 0)
            {
                
                // ADD GROUP WITH PATIENT
                
                if (_currentUserManager.CurrentUser.hasUebergabebuch)
                {
                    UserDto userWithPatient = new UserDto();
                    userWithPatient.firstName = "Neues";
                    userWithPatient.lastName = "Übergabebuch";
                    userWithPatient.status = "groupIcon";
                    // OnListItemSelected recognises these rows by their image file name, so these
                    // values must stay in step with the checks there.
                    userWithPatient.image = "add_group_patient.png";
                    userWithPatient.name = "Neues Übergabebuch";

                    Users.Insert(0, userWithPatient);
                }

                // ADD GROUP WITHOUT PATIENT

                UserDto user = new UserDto();
                user.firstName = "Neue";
                user.lastName = "Gruppe";
                user.status = "groupIcon";
                user.name = "Neue Gruppe";
                user.image = "add_group.png";

                Users.Insert(0, user);
            }
        }

        /// <summary>
        /// Opens the carousel page for the chosen group type, and clears IsBusy only after that
        /// navigation has been awaited.
        /// </summary>
        private async void AddGroup(bool withPatient)
        {
            if (withPatient)
            {
                await _navigationService.NavigateAsync("GroupUebergabebuchCarouselPage");
            }
            else
            {
                await _navigationService.NavigateAsync("GroupAllgemeinCarouselPage");
            }

            IsBusy = false;
        }

        /// <summary>
        /// Rebuilds the list from either all local users (empty text) or a name search, always
        /// leaving out the current user. Group rows are added only when something matched.
        /// </summary>
        public async void OnTextChanged(string newText)
        {
            if (string.IsNullOrEmpty(newText))
            {
                var users = await _localDataManager.getAllUsers();
                Users = new ObservableCollection<UserDto>(users.Where(u => u.openId != _currentUserManager.CurrentUser.openId).ToList());
                AddGroupElements();
            }
            else
            {
                var users = await _localDataManager.getUsersByName(newText);
                Users = new ObservableCollection<UserDto>(users.Where(u => u.openId != _currentUserManager.CurrentUser.openId).ToList());
                AddGroupElements();
            }

            // Group rows are added only to a non-empty list, so a count of zero after a non-empty
            // search means nothing matched. Example: the search "x" finds nobody, so the count is
            // 0, IsNoResults is true and IsDataNotAvailable is false. An empty search uses the
            // general no-data flag instead.
            if (Users.Count == 0 && !string.IsNullOrEmpty(newText))
            {
                IsDataNotAvailable = false;
                IsNoResults = true;
            }
            else
            {
                IsNoResults = false;
                IsDataNotAvailable = !DataListChecker.CheckForExistingData(Users);
            }
        }


        /// <summary>
        /// Sets IsBusy first so that the list is disabled. Group rows open a creation page. A real
        /// user needs internet, and without it an alert is shown and IsBusy is reset.
        /// </summary>
        public async void OnListItemSelected(UserDto user)
        {
            IsBusy = true;
            
            // ADD GROUPS TO CHAT
            if (user.image == "add_group.png")
            {
                AddGroup(false);
            }
            else if (user.image == "add_group_patient.png")
            {
                AddGroup(true);
            }
            else
            {
                if (!CommonUtils.isInternetAvailable())
                {
                    await _dialogService.DisplayAlertAsync(AppResources.achtung, AppResources.keine_internetverbindung, "OK");

                    IsBusy = false;
                    return;
                }

                // Only sends the request; IsBusy stays true until the CHAT_CREATE reply navigates
                // back.
                _websocketManager.createEinzelchat(user.openId);
            }
        }


        public void OnNavigatedFrom(INavigationParameters parameters)
        {
        }

        /// <summary>
        /// When a page opened from here comes back with a created chat, the same parameters are
        /// sent one step further back, and the reload is skipped because this page is leaving. Any
        /// other arrival reloads the local list.
        /// </summary>
        public void OnNavigatedTo(INavigationParameters parameters)
        {
            
            if(parameters != null)
            {
                if(parameters.ContainsKey(NAVPARAMKEY_IS_CHAT_CREATED) &&
                   parameters.GetValue<bool>(NAVPARAMKEY_IS_CHAT_CREATED) == true &&
                   parameters.ContainsKey(NAVPARAMKEY_CREATED_CHAT))
                {
                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        try
                        {
                            await _navigationService.GoBackAsync(parameters);
                        }
                        catch (Exception exception)
                        {
                            _mitaroLogger.Error(exception.Message, exception);
                        }
                    });
                    
                    return;
                }
            }

            RefreshLocalData();
        }

        /// <summary>
        /// Resets the created chat, then subscribes to websocket events for as long as the page is
        /// visible.
        /// </summary>
        public void OnAppearing()
        {
            _createdChatDto = new ChatDto();

            _eventAggregator.GetEvent<WebsocketProcessMessage>().Subscribe(OnWebsocketProcessMessage);
        }

        public void OnDisappearing()
        {
            // Removes the handler so that replies arriving while another page is in front don't
            // reload this list or navigate from this page.
            _eventAggregator.GetEvent<WebsocketProcessMessage>().Unsubscribe(OnWebsocketProcessMessage);
        }

        public void OnNavigatingTo(INavigationParameters parameters)
        {
        }

        void OnSearchClicked()
        {
            // Shows the search bar; the text entered there reaches OnTextChanged through
            // OnSearchTextEnterCommand.
            IsSearchBarVisible = true;
        }

        void OnSearchTextEntered(string eingabe)
        {
            OnTextChanged(eingabe);
        }

        void OnBackClicked()
        {
            // Navigation runs on the main thread, and a failed navigation is logged rather than
            // thrown.
            Device.BeginInvokeOnMainThread(async () =>
            {
                try
                {
                    await _navigationService.GoBackAsync();
                }
                catch (Exception exception)
                {
                    _mitaroLogger.Error(exception.Message, exception);
                }
            });
        }
    }
}
