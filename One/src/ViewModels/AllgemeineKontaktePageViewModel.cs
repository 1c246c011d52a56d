/*
 * Backs a contacts list: it shows users from a local store, asks for fresh user information over
 * REST and for the contact list over the websocket, and reloads the list from the local store when
 * the GET_USERS websocket message arrives. OnAppearing subscribes to websocket messages and starts
 * the local and remote refresh, and OnDisappearing unsubscribes, so replies that come while the
 * page is hidden are not handled. IsRefreshing and IsBusy are the shared refresh state:
 * RefreshRemoteData sets both, and the GET_USERS reply clears them. Search, chat, phone, mail and
 * tap actions each work on a single UserDto or on the search text.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Mitaro3Toolkit;
using Plugin.Media;
using Plugin.Media.Abstractions;
using Plugin.Messaging;
using Prism.Behaviors;
using Prism.Commands;
using Prism.Events;
using Prism.Logging;
using Prism.Mvvm;
using Prism.Navigation;
using Prism.Services;
using Xamarin.Forms;
using One.Views;

namespace One.ViewModels
{
    /// <summary>
    /// The constructor subscribes to CommonMessages for the whole lifetime of the instance, while
    /// websocket messages are only handled between OnAppearing and OnDisappearing.
    /// </summary>
    public class AllgemeineKontaktePageViewModel : BindableBase, IPageNavigationAware, INavigatingAware
    {
        #region Fields

        private IMitaroLogger _mitaroLogger;
        private INavigationService _navigationService;
        private IWebsocketManager _websocketManager;
        private IEventAggregator _eventAggregator;
        private bool _isRefreshing;
        private bool _isBusy;
        public DelegateCommand _refreshDataCommand;
        public DelegateCommand _addGroupCommand;

        private RemoteDataManager _remoteDataManager;
        private ILocalDataManager _localDataManager;
        private ObservableCollection<UserDto> _users;
        private IChatRestful _chatRestful;
        private IPageDialogService _dialogService;
        private ChatDto _createdChatDto;
        private IChatManager _chatManager;
        private ICurrentUserManager _currentUserManager;
        private IUserinfoManager _userinfoManager;
        private string _suchtext;
        private bool _isNoResults;
        private DelegateCommand<string> _onSearchTextEnterCommand;
        private DelegateCommand _onBackClickedCommand;
        private bool _isSeperatorVisible;
        private bool _isDataNotAvailable;

        /// <summary>
        /// Toggled by OnItemAppearing: false when the first row appears, true when any other row
        /// appears.
        /// </summary>
        public bool IsSeperatorVisible
        {
            get => _isSeperatorVisible;
            set
            {
                if (_isSeperatorVisible == value) return;
                SetProperty(ref _isSeperatorVisible, value);
            }
        }

        /// <summary>
        /// Recomputed from DataListChecker after each reload from the local store.
        /// </summary>
        public bool IsDataNotAvailable
        {
            get => _isDataNotAvailable;
            set
            {
                if (_isDataNotAvailable == value) return;
                SetProperty(ref _isDataNotAvailable, value);
            }
        }

        /// <summary>
        /// Set by OnTextChanged: true only when the filtered list has no users.
        /// </summary>
        public bool IsNoResults
        {
            get => _isNoResults;
            set
            {
                if (_isNoResults == value) return;
                SetProperty(ref _isNoResults, value);
            }
        }

        public bool IsRefreshing
        {
            get => _isRefreshing;
            set
            {
                // PropertyChanged for RefreshDataCommand is raised on every set, even when the
                // value is unchanged; the command's enabled state still needs
                // RaiseCanExecuteChanged, which the callers do themselves.
                if (_isRefreshing != value) SetProperty(ref _isRefreshing, value);

                RaisePropertyChanged(nameof(RefreshDataCommand));
            }
        }

        public bool IsBusy
        {
            get => _isBusy;
            set
            {
                if (_isBusy == value) return;
                SetProperty(ref _isBusy, value);
            }
        }

        /// <summary>
        /// Always replaced with a new collection, never filled in place, so a change notification
        /// fires on each reload; status updates instead change the items themselves.
        /// </summary>
        public ObservableCollection<UserDto> Users
        {
            get => _users;
            set
            {
                if (Equals(Users, value))
                {
                    return;
                }
                SetProperty(ref _users, value);
            }
        }

        public string Suchtext
        {
            get => _suchtext;
            set
            {
                // Ordinal comparison, so a change of letter case alone counts as a new value.
                if (string.Equals(_suchtext, value, StringComparison.Ordinal)) return;
                SetProperty(ref _suchtext, value);
            }
        }

        #endregion

        #region Commands

        /// <summary>
        /// Gets or sets the add group command.
        /// </summary>
        /// <value>The add group command.</value>
        public DelegateCommand AddGroupCommand
        {
            get => _addGroupCommand;
            set
            {
                if (Equals(_addGroupCommand, value))
                {
                    return;
                }
                SetProperty(ref _addGroupCommand, value);
            }

        }

        /// <summary>
        /// Created lazily on first access; it can execute only while IsRefreshing is false, and its
        /// enabled state is refreshed through the RaiseCanExecuteChanged calls in the message
        /// handler, RefreshRemoteData and OnAppearing.
        /// </summary>
        public DelegateCommand RefreshDataCommand =>
            _refreshDataCommand ?? (_refreshDataCommand = new DelegateCommand(RefreshRemoteData, () => !IsRefreshing));

        /// <summary>
        /// Passes the entered text on to OnTextChanged, so the search runs against the local store
        /// only.
        /// </summary>
        public DelegateCommand<string> OnSearchTextEnterCommand
        {
            get => _onSearchTextEnterCommand;
            set
            {
                if (Equals(OnSearchTextEnterCommand, value))
                {
                    return;
                }
                SetProperty(ref _onSearchTextEnterCommand, value);
            }
        }

        /// <summary>
        /// Gets or sets the back clicked command.
        /// </summary>
        /// <value>The back clicked command.</value>
        public DelegateCommand OnBackClickedCommand
        {
            get => _onBackClickedCommand;
            set
            {
                if (Equals(_onBackClickedCommand, value))
                {
                    return;
                }
                SetProperty(ref _onBackClickedCommand, value);
            }
        }

        #endregion

        #region Constructor


        /// <summary>
        /// Initializes a new instance of the <see cref="AllgemeineKontaktePageViewModel"/> class.
        /// </summary>
        /// <param name="mitaroLogger">Logger to instantiate.</param>
        /// <param name="navigationService">Navigation service to instantiate.</param>
        /// <param name="websocketManager">Websocket manager to instantiate.</param>
        /// <param name="eventAggregator">Event aggregator to instantiate.</param>
        /// <param name="chatRestful"></param>
        /// <param name="dialogService"></param>
        public AllgemeineKontaktePageViewModel(ILoggerFacade mitaroLogger, INavigationService navigationService, IWebsocketManager websocketManager, IEventAggregator eventAggregator, IChatRestful chatRestful, IPageDialogService dialogService)
        {
            // The injected ILoggerFacade must be a MitaroLogger; any other implementation makes
            // this cast throw InvalidCastException.
            this._mitaroLogger = ((MitaroLogger)mitaroLogger).getLogger();
            this._navigationService = navigationService;
            this._websocketManager = websocketManager;
            this._eventAggregator = eventAggregator;
            this._dialogService = dialogService;
            _chatRestful = chatRestful;

            AddGroupCommand = new DelegateCommand(AddGroup);

            OnSearchTextEnterCommand = new DelegateCommand<string>(OnSearchTextEntered);

            OnBackClickedCommand = new DelegateCommand(OnBackClicked);

            // Built per view model instance from the same websocket manager, event aggregator and
            // logger; its requestContacts call starts the remote contact request.
            _remoteDataManager = new RemoteDataManager(_websocketManager, _eventAggregator, _mitaroLogger);

            _localDataManager = new SqliteLocalDataManager(_mitaroLogger);


            // No matching Unsubscribe appears in this class, so cache-emptied messages are handled
            // even while the page is hidden.
            _eventAggregator.GetEvent<CommonMessages>().Subscribe(OnCommonMessages);

            // Process-wide singletons, so chat, user and status data here is shared with other
            // view models.
            _chatManager = ChatManager.Instance;
            _currentUserManager = CurrentUserManager.Instance;
            _userinfoManager = UserinfoManager.Instance;
        }

        #endregion

        #region Events



        /// <summary>
        /// async void adapter with the signature the event subscription expects; exceptions thrown
        /// in the Task-returning Impl are rethrown on the synchronization context instead of
        /// reaching the publisher.
        /// </summary>
        public async void OnWebsocketProcessMessage(AntwortDto antwortDto)
        {
            await OnWebsocketProcessMessageImpl(antwortDto);
        }


        public async Task OnWebsocketProcessMessageImpl(AntwortDto antwortDto)
        {
            // Dispatches on the socketevent string against the enum Name values; any other event
            // is ignored.
            if (antwortDto.socketevent == SocketEventsEnm.GET_USERS.Name)
            {
                // Ends the refresh started in RefreshRemoteData: clears both flags, re-enables the
                // refresh command and reloads the list from the local store.
                IsRefreshing = false;
                IsBusy = false;
                RefreshDataCommand.RaiseCanExecuteChanged();

                RefreshLocalData();
            }
            else if (antwortDto.socketevent == SocketEventsEnm.CHAT_CREATE.Name)
            {
                var created = await JsonParser.ParseChatDtoAsync(antwortDto.data.ToString());
                // Broadcasts the parsed chat with this view model as sender, then clears the
                // IsBusy that OnChatTapped set.
                MessagingCenter.Send(this, "ChatCreated", created);
                IsBusy = false;
            }
            else if (antwortDto.socketevent == SocketEventsEnm.USERSTATUS_CHANGED.Name)
            {
                var statusObj = await JsonParser.ParseUserStatusDtoAsync(antwortDto.data.ToString());
                if (statusObj != null && Users != null)
                {
                    // Matches by openId and updates only the first match; Users is null until a
                    // first load has finished, and then the update is skipped.
                    var user = Users.FirstOrDefault(u => u.openId == statusObj.OpenId);
                    if (user != null)
                    {
                        // The status is applied on the main thread because the user objects are
                        // bound to the visible list.
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            user.status = statusObj.State;
                            user.userinfoDto.Status = statusObj.State;
                        });
                    }
                }
            }
        }

        /// <summary>
        /// Called when the mesaging center triggers a message to be sent.
        /// </summary>
        /// <param name="message">The message to be sent.</param>
        public void OnCommonMessages(string message)
        {
            if (string.IsNullOrEmpty(message))
            {
                return;
            }

            // Only "CACHE_EMPTIED" is acted on; null or empty messages return above.
            if (message == "CACHE_EMPTIED")
            {
                RefreshRemoteData();
                // RefreshRemoteData is async void, so this line runs as soon as that method
                // reaches its first await or returns early, not after the contacts have arrived.
                IsBusy = false;
            }
        }

        private async void RefreshLocalData()
        {
            IsBusy = true;
            _ = UserinfoManager.Instance.UserinfoDtos; //Nur zum Initialisieren
            var datalist = await _localDataManager.getAllUsers();
            // The final ToList forces the Select to run, so every user whose image is null gets
            // the placeholder in place; for example, with three users of which one has no image,
            // only that one is changed, and the returned list is discarded.
            datalist.Where(u => u.image == null).ToList().Select(c=>{c.image = "placeholder_image_large.png";return c;}).ToList();
            Users = new ObservableCollection<UserDto>(datalist);
            IsDataNotAvailable = !DataListChecker.CheckForExistingData(Users);
            IsBusy = false;
        }

        private async void RefreshRemoteData()
        {
            // Without a connection it returns silently and leaves IsBusy and IsRefreshing as they
            // were.
            if (!CommonUtils.isInternetAvailable())
            {
                return;
            }
         
            // Checked after the connectivity check. IsRefreshing stays set until a GET_USERS reply
            // arrives or the page appears again, so until then a request with no reply blocks
            // further refreshes.
            if (IsRefreshing)
            {
                return;
            }

            // Both flags are set before the first await, so a second call arriving during the REST
            // request returns at the IsRefreshing check.
            IsBusy = true;
            IsRefreshing = true;
            RefreshDataCommand.RaiseCanExecuteChanged();

            // Awaited first, so RefreshUserStatus and requestContacts run only after UserinfoDtos
            // holds the new list.
            _userinfoManager.UserinfoDtos = await _chatRestful.getUserinformation();
            //Requestet die Online Status der im System befindlichen User
            _userinfoManager.RefreshUserStatus();

            // No reply is awaited here; IsRefreshing is cleared only by a GET_USERS message or by
            // OnAppearing.
            _remoteDataManager.requestContacts();
        }

        #endregion
        #region Methods

        /// <summary>
        /// async void adapter for AddGroupCommand; the logic lives in AddGroupImpl.
        /// </summary>
        public async void AddGroup()
        {
            await AddGroupImpl();
        }

        public async Task AddGroupImpl()
        {
            // The target page depends on the current user's hasUebergabebuch flag; CurrentUser
            // must be set. The two booleans are Prism's useModalNavigation and animated.
            if (_currentUserManager.CurrentUser.hasUebergabebuch)
            {
                await _navigationService.NavigateAsync("AddGroupPage", null, false, false);
            }
            else
            {
                await _navigationService.NavigateAsync("GroupAllgemeinCarouselPage", null, false, false);
            }

        }


        /// <summary>
        /// Empty text lists all users, other text queries the store by name; both results get the
        /// placeholder image and drop the current user. For example, a search that returns two
        /// users including the current one leaves Users with one and IsNoResults false.
        /// </summary>
        public async void OnTextChanged(string newText)
        {
            if (string.IsNullOrEmpty(newText))
            {
                var list = await _localDataManager.getAllUsers();
                list.Where(u => u.image == null).ToList().Select(c => { c.image = "placeholder_image_large.png"; return c; }).ToList();
                Users = new ObservableCollection<UserDto>(list.Where(u=>u.openId != _currentUserManager.CurrentUser.openId).ToList());
            }
            else
            {
                var list = await _localDataManager.getUsersByName(newText);
                list.Where(u => u.image == null).ToList().Select(c => { c.image = "placeholder_image_large.png"; return c; }).ToList();
                Users = new ObservableCollection<UserDto>(list.Where(u => u.openId != _currentUserManager.CurrentUser.openId).ToList());

            }

            if (Users.Count == 0)
            {
                IsNoResults = true;
            }
            else
            {
                IsNoResults = false;
            }

        }

        public void OnListItemSelected(UserDto user)
        {
            OnImageClicked(user);
        }

        /// <summary>
        /// Sends DashboardUserTapped with the user under PARAM_USERINFO, then switches to the chats
        /// tab; a null user does nothing.
        /// </summary>
        public void OnImageClicked(UserDto selectedUserDto)
        {
            if (selectedUserDto == null)
            {
                return;
            }

            var param = new NavigationParameters {{"PARAM_USERINFO", selectedUserDto}};
            MessagingCenter.Send<BindableBase, NavigationParameters>(this, "DashboardUserTapped", param);
            
            // Uses the most recently pushed modal page; when the stack is empty or that page is no
            // AppTabbedPage, the message is still sent but no tab changes.
            var appTabbedPage = Application.Current.MainPage.Navigation.ModalStack.LastOrDefault() as AppTabbedPage;
            if (appTabbedPage != null)
            {
                foreach (var oneNavigationPage in appTabbedPage.Children)
                {
                    // Every child whose title equals the localized chats title is selected in
                    // turn, so when several match the last one stays selected.
                    if (oneNavigationPage.Title == AppResources.chats)
                    {
                        appTabbedPage.CurrentPage = oneNavigationPage;
                    }
                }
            }
        }

        public async void OnChatTapped(UserDto user)
        {
            if (!CommonUtils.isInternetAvailable())
            {
                await _dialogService.DisplayAlertAsync(AppResources.achtung, AppResources.keine_internetverbindung, "OK");
                return;
            }
            // IsBusy stays set until the CHAT_CREATE websocket message arrives and the handler
            // clears it.
            IsBusy = true;
            _websocketManager.createEinzelchat(user.openId);
        }

        public void OnPhoneTapped(UserDto user)
        {
            // The mobile number is preferred over the landline; only null is checked, so an empty
            // but non-null number is still passed to the dialer.
            if (CrossMessaging.Current.PhoneDialer.CanMakePhoneCall)
            {
                if (user.mobile != null)
                {
                    CrossMessaging.Current.PhoneDialer.MakePhoneCall(user.mobile);
                }
                else if (user.phone != null)
                {
                    CrossMessaging.Current.PhoneDialer.MakePhoneCall(user.phone);
                }
                else
                {
                    // The alert Task is not awaited, so the method returns while the dialog is
                    // shown.
                    _dialogService.DisplayAlertAsync("Information", "Keine Telefonnummer vorhanden", "OK");
                }
            }
            else
            {
                _dialogService.DisplayAlertAsync("Information", "Ihr Gerät unterstützt keine Anrufe", "OK");
            }
        }

        public void OnMailTapped(UserDto user)
        {
            // A one-element array holding only the user's address, passed with the other mail
            // arguments left null.
            var recipientList = new string[1];
            if (CrossMessaging.Current.EmailMessenger.CanSendEmail)
            {
                if (user.mail != null)
                {
                    recipientList[0] = user.mail;
                    CommonUtils.sendMail(recipientList, null, null, null);
                }
                else
                {
                    _dialogService.DisplayAlertAsync("Information", "Keine Email-Adresse vorhanden", "OK");
                }
            }
            else
            {
                _dialogService.DisplayAlertAsync("Information", "Ihr Gerät unterstützt keinen Email Versand", "OK");
            }
        }


        /// <summary>
        /// Perform tasks when the page appears
        /// </summary>
        public void OnAppearing()
        {
            _createdChatDto = new ChatDto();
#pragma warning disable DF0010
            // Paired with the Unsubscribe in OnDisappearing, so websocket replies are handled only
            // while the page is shown.
            _eventAggregator.GetEvent<WebsocketProcessMessage>().Subscribe(OnWebsocketProcessMessage);
#pragma warning restore DF0010

            // A GET_USERS reply that arrived while the page was hidden was not received, so a
            // refresh started then is not blocking anymore.
            IsRefreshing = false;
            RefreshDataCommand.RaiseCanExecuteChanged();

            // A created chat held by the chat manager is a one-shot marker: it is cleared and both
            // refreshes are skipped for this appearance only, the next appearance reloads as
            // usual.
            if(_chatManager.CreatedChatDto != null)
            {
                _chatManager.CreatedChatDto = null;
                return;
            }

            // The local list is shown first from the store, then the remote request is started to
            // update it.
            RefreshLocalData();
            RefreshRemoteData();
            
        }

        /// <summary>
        /// Perform tasks when the page disappears
        /// </summary>
        public void OnDisappearing()
        {
#pragma warning disable DF0001
            _eventAggregator.GetEvent<WebsocketProcessMessage>().Unsubscribe(OnWebsocketProcessMessage);
#pragma warning restore DF0001
        }

        /// <summary> 
        /// defines what this page should do when a parameter should be navigated to
        /// </summary>
        public void OnNavigatingTo(INavigationParameters parameters)
        {

        }

        private void OnSearchTextEntered(string eingabe)
        
        {
            OnTextChanged(eingabe);
        }

        private void OnBackClicked()
        {
            // The back navigation runs on the main thread, and exceptions from GoBackAsync are
            // logged inside the lambda because an async lambda passed here cannot pass them back
            // to the caller.
            Device.BeginInvokeOnMainThread(async () =>
            {
                try
                {
                    await _navigationService.GoBackAsync(null, false, false);
                }
                catch (Exception e)
                {
                    _mitaroLogger.Error(e.Message, e);
                }
                
            });
        }

        public void OnItemAppearing(UserDto userDto)
        {
            if (userDto != null)
            {
                // A user not in Users gives index -1, which counts as not first and shows the
                // separator; scrolling back so that the first row appears hides it again.
                var index = Users.IndexOf(userDto);
                if (index == 0 && IsSeperatorVisible)
                {
                    IsSeperatorVisible = false;
                }
                else if (index != 0 && !IsSeperatorVisible)
                {
                    IsSeperatorVisible = true;
                }
            }
        }
        #endregion
    }
}
