/*
 * Backs a phone chat page: it shows the local chat list, active or archived, filtered by search
 * text, beside a per-tour view that groups tour chats under headers that can be expanded. Data
 * arrives on two paths. Commands and lifecycle calls ask RemoteDataManager to fetch from the
 * server, and socket, database and messaging events later reload the list from
 * SqliteLocalDataManager. Each reload of the chat list goes through RefreshLocalData and then
 * OnTextChanged, which replaces Chats and then rebuilds Touren, AllTours and ExpandedTours. The
 * view model also sends the unread badge total over MessagingCenter and navigates to message,
 * user, chat info and image pages.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using CarouselView.FormsPlugin.Abstractions;
using Mitaro3Toolkit;
using One.Services;
using Prism.Commands;
using Prism.Events;
using Prism.Logging;
using Prism.Mvvm;
using Prism.Navigation;
using Prism.Services;
using Rg.Plugins.Popup.Extensions;
using Xamarin.Forms;
using System.Threading.Tasks;

namespace One.ViewModels
{

    /// <summary>
    /// Implements both Prism navigation interfaces; OnAppearing and OnDisappearing come from
    /// IPageNavigationAware and are wired to a remote refresh and to the same reset as
    /// OnNavigatedFrom.
    /// </summary>
    public class ChatsPhonePageViewModel : BindableBase, INavigationAware, IPageNavigationAware
    {
        /// <summary>
        /// Only the presence of this key is checked in OnNavigatedTo; its value is never read.
        /// </summary>
        public const string PARAM_IS_ARCHIVCHATS = "PARAM_IS_ARCHIVCHATS";
        public const string NAVPARAMKEY_REFRESH = "NAVPARAMKEY_REFRESH";

        /// <summary>
        /// Chooses between the archived and active local queries in every reload; set by
        /// OnNavigatedTo and cleared by OnNavigatedFrom.
        /// </summary>
        bool _isArchivedChats;


        readonly IMitaroLogger _mitaroLogger;
        readonly INavigationService _navigationService;
        private ObservableCollection<ChatDto> _chats;
        readonly IWebsocketManager _websocketManager;
        readonly IEventAggregator _eventAggregator;
        /// <summary>
        /// Created in BaseInit together with _localDataManager, not injected.
        /// </summary>
        RemoteDataManager _remoteDataManager;
        private bool _isRefreshing;
        private bool _isBusy;
        private bool _isDataNotAvailable;
        private DelegateCommand _refreshDataCommand;
        private DelegateCommand _addGroupCommand;
        private DelegateCommand _showTourenanzeigeCommand;
        private DelegateCommand _showChatsCommand;
        private DelegateCommand _onSearchClickedCommand;
        private DelegateCommand<string> _onSearchTextEnterCommand;

        /// <summary>
        /// Assigned in BaseInit before its first await, so it is already set when the constructor's
        /// MessagingCenter handlers can run.
        /// </summary>
        private ILocalDataManager _localDataManager;
        private IChatRestful _chatRestful;

        readonly IPageDialogService _dialogService;

        private string _suchtext;
        private ChatDto _selectedChatListItem;
        private ChatDto _lastSelectedChatListItem;
        readonly IChatManager _chatManager;
        ICurrentUserManager _currentUserManager;

        readonly IPushNotificationManager _pushNotificationManager;
        private int _countAllChats;
        private int _countCalrerelChats;
        /// <summary>
        /// A one-slot gate that lets only one RefreshLocalData read the store and rebuild the list
        /// at a time.
        /// </summary>
        readonly System.Threading.SemaphoreSlim _refreshLock = new System.Threading.SemaphoreSlim(1, 1);
        private bool _isTourenanzeigeVisible;
        private bool _hasUebergabebuch;
        private bool _isFilterTouren;
        private bool _isSearchBarVisible;
        private bool _isNoResults;
        /// <summary>
        /// Static, so it is shared by every instance: only the first OnNavigatedTo in the process
        /// forces a remote chat request without a pending push chat.
        /// </summary>
        private static bool _first = true;
        private ObservableCollection<TourDto> _touren;
        /// <summary>
        /// Tour groups holding all of each tour's matching chats, rebuilt by ValidateTouren; their
        /// Expanded flags are the lasting expansion state.
        /// </summary>
        private ObservableCollection<TourChatGroup> _allTours;
        /// <summary>
        /// Bound copy of AllTours in the same order, where a collapsed tour keeps only its header
        /// and an expanded one also gets its chats; built by UpdateListContent.
        /// </summary>
        private ObservableCollection<TourChatGroup> _expandedTours;

        public ObservableCollection<TourDto> Touren
        {
            get => _touren;
            set
            {
                if (Equals(Touren, value)) return;
                SetProperty(ref _touren, value);
            }
        }

        public ObservableCollection<TourChatGroup> AllTours
        {
            get => _allTours;
            set
            {
                if (Equals(AllTours, value)) return;
                SetProperty(ref _allTours, value);
            }
        }

        public ObservableCollection<TourChatGroup> ExpandedTours
        {
            get => _expandedTours;
            set
            {
                if (Equals(ExpandedTours, value)) return;
                SetProperty(ref _expandedTours, value);
            }
        }


        public bool IsSearchBarVisible
        {
            get { return _isSearchBarVisible; }
            set
            {
                if (_isSearchBarVisible == value) return;
                SetProperty(ref _isSearchBarVisible, value);
            }
        }

        private Action<ChatDto> _itemSelected;

        /// <summary>
        /// Unlike the other properties it stores the field and raises the change by hand instead of
        /// calling SetProperty.
        /// </summary>
        public Action<ChatDto> ItemSelected
        {
            get => _itemSelected;
            set
            {
                if (Equals(ItemSelected, value)) return;
                _itemSelected = value;
                OnPropertyChanged();
            }
        }

        public bool IsRefreshing
        {
            get { return _isRefreshing; }
            set
            {
                if (_isRefreshing == value) return;
                SetProperty(ref _isRefreshing, value);
            }
        }

        public bool IsBusy
        {
            get { return _isBusy;  }
            set
            {
                if (_isBusy == value) return;
                SetProperty(ref _isBusy, value);
            }
        }

        public bool IsDataNotAvailable
        {
            get { return _isDataNotAvailable; }
            set
            {
                if (_isDataNotAvailable == value) return;
                SetProperty(ref _isDataNotAvailable, value);
            }
        }

        public bool IsNoResults
        {
            get => _isNoResults;
            set
            {
                if (_isNoResults == value) return;
                SetProperty(ref _isNoResults, value);
            }
        }

        public ObservableCollection<ChatDto> Chats
        {
            get => _chats;
            set
            {
                if (Equals(Chats, value)) return;
                SetProperty(ref _chats, value);
            }
        }

        public DelegateCommand RefreshDataCommand
        {
            get => _refreshDataCommand;
            set
            {
                if (Equals(_refreshDataCommand, value)) return;
                SetProperty(ref _refreshDataCommand, value);
            }
        }      

        public DelegateCommand ShowTourenanzeigeCommand
        {
            get => _showTourenanzeigeCommand;
            set
            {
                if (Equals(_showTourenanzeigeCommand, value)) return;
                SetProperty(ref _showTourenanzeigeCommand, value);
            }
        }

        public DelegateCommand ShowChatsCommand
        {
            get => _showChatsCommand;
            set
            {
                if (Equals(_showChatsCommand, value)) return;
                SetProperty(ref _showChatsCommand, value);
            }
        }

        public DelegateCommand AddGroupCommand
        {
            get => _addGroupCommand;
            set
            {
                if (Equals(_addGroupCommand, value)) return;
                SetProperty(ref _addGroupCommand, value);
            }
        }



        public DelegateCommand OnSearchClickedCommand
        {
            get => _onSearchClickedCommand;
            set
            {
                if (Equals(_onSearchClickedCommand, value)) return;
                SetProperty(ref _onSearchClickedCommand, value);
            }
        }

        public DelegateCommand<string> OnSearchTextEnterCommand
        {
            get => _onSearchTextEnterCommand;
            set
            {
                if (Equals(OnSearchTextEnterCommand, value)) return;
                SetProperty(ref _onSearchTextEnterCommand, value);
            }
        }

        /// <summary>
        /// The search text that OnTextChanged and ValidateTouren filter by; an empty or null value
        /// means no filter.
        /// </summary>
        public string Suchtext
        {
            get => _suchtext;
            set
            {
                if (string.Equals(_suchtext, value)) return;
                SetProperty(ref _suchtext, value);
            }
        }

        public ChatDto SelectedChatListItem
        {
            get => _selectedChatListItem;
            set
            {
                if (Equals(_selectedChatListItem, value)) return;
                SetProperty(ref _selectedChatListItem, value);
            }
        }

        /// <summary>
        /// Starts as the active-chats title and is switched to the archived title in OnNavigatedTo.
        /// </summary>
        private string _title = AppResources.aktive_chats;
        public string Title
        {
            get => _title;
            set
            {
                if (string.Equals(_title, value)) return;
                SetProperty(ref _title, value);
            }
        }

        public int CountAllChats
        {
            get => _countAllChats;
            set
            {
                if (_countAllChats == value) return;
                SetProperty(ref _countAllChats, value);
            }
        }

        /// <summary>
        /// Number of tour chats that ValidateTouren kept after the search filter, set from its
        /// tourChatCount.
        /// </summary>
        public int CountCalrerelChats
        {
            get => _countCalrerelChats;
            set
            {
                if (_countCalrerelChats == value) return;
                SetProperty(ref _countCalrerelChats, value);
            }
        }

        public bool IsTourenanzeigeVisible
        {
            get => _isTourenanzeigeVisible;
            set
            {
                if (_isTourenanzeigeVisible == value) return;
                SetProperty(ref _isTourenanzeigeVisible, value);
            }
        }

        /// <summary>
        /// Exposes the same field that OnImageClicked and the picture handler read, so setting it
        /// changes the user manager those use.
        /// </summary>
        public ICurrentUserManager CurrentUserManagerBinding
        {
            get => _currentUserManager;
            set
            {
                if (Equals(_currentUserManager, value)) return;
                SetProperty(ref _currentUserManager, value);
            }
        }

        public bool HasUebergabebuch
        {
            get => _hasUebergabebuch;
            set
            {
                if (_hasUebergabebuch == value) return;
                SetProperty(ref _hasUebergabebuch, value);
            }
        }

        /// <summary>
        /// IsFilterChats is computed from this flag, so its change is raised by name here to keep
        /// both bound values in step.
        /// </summary>
        public bool IsFilterTouren
        {
            get => _isFilterTouren;
            set
            {
                if (_isFilterTouren == value) return;
                SetProperty(ref _isFilterTouren, value);
                RaisePropertyChanged("IsFilterChats");
            }
        }

        public bool IsFilterChats => !IsFilterTouren;

        /// <summary>
        /// Ids of tours that were expanded before the last rebuild; RefreshLocalDataTouren fills it
        /// and UpdateListContent opens those tours again.
        /// </summary>
        List<long> _expandedTourIds = new List<long>();

        /// <summary>
        /// The constructor takes the shared chat, user and push managers from their Instance
        /// properties and the rest from injection. It starts BaseInit without awaiting it and then
        /// registers the MessagingCenter handlers keyed to this instance.
        /// </summary>
        public ChatsPhonePageViewModel(ILoggerFacade mitaroLogger, INavigationService navigationService,
            IWebsocketManager websocketManager, IEventAggregator eventAggregator, IChatRestful chatRestful,
            IPageDialogService dialogService)
        {
            // Assumes the injected logger is an MitaroLogger; any other implementation throws here.
            _mitaroLogger = ((MitaroLogger)mitaroLogger).getLogger();
            _navigationService = navigationService;
            _websocketManager = websocketManager;
            _eventAggregator = eventAggregator;
            _chatRestful = chatRestful;
            _dialogService = dialogService;

            _chatManager = ChatManager.Instance;
            _currentUserManager = CurrentUserManager.Instance;
            // Copied once here; a later change to the current user is not reflected.
            HasUebergabebuch = _currentUserManager.CurrentUser.hasUebergabebuch;

            _pushNotificationManager = PushNotificationManager.Instance;

            //Vorläufige Selected Chat initiieren
            var initialChat = new ChatDto();
            // Replaces the chat manager's selection with an empty chat, so readers of
            // SelectedChatDto never see null before a chat is opened.
            _chatManager.SelectedChatDto = initialChat;

            // BaseInit is async void, so the constructor goes on once BaseInit reaches its first
            // await, with commands and data managers already set.
            BaseInit();


            // On logout the local database is deleted and the event aggregator handlers are
            // removed; the MessagingCenter subscriptions made here stay registered.
            MessagingCenter.Subscribe<DashboardPageViewModel>(this, "Logout", async (sender) =>
            {
                await _localDataManager.deleteDatabase();
                UnsubscribeEvents();
            });

            // Clears the unread count of one chat, looked up by id in the current list, and
            // resends the badge total; unknown ids are ignored.
            MessagingCenter.Subscribe<DashboardPageViewModel, long>(this, "NotificationReadMessages",
                (sender, chatId) =>
                {
                    var chat = (Chats?.FirstOrDefault(myChat => myChat.chatId == chatId));
                    if (chat != null)
                    {
                        RefreshCountNewMessages(chat);
                        UpdateBadgeCount();
                    }
                });

            // Clears every chat's unread count locally, reports each chat as read over the socket,
            // then sends a badge total of zero.
            MessagingCenter.Subscribe<DashboardPageViewModel>(this, "ReadAllMessages",
                (sender) =>
                {
                    if (Chats != null)
                    {
                        foreach (var chat in Chats)
                        {
                            RefreshCountNewMessages(chat);
                            _websocketManager.ReadMessage(chat.chatId);
                        }

                        UpdateBadgeCount();
                    }
                });

            MessagingCenter.Subscribe<BindableBase, NavigationParameters>(this, "DashboardUserTapped",
                async (sender, parameters) =>
                {
                    await _navigationService.NavigateAsync("UserInformationPage", parameters, false, false);
                });
            MessagingCenter.Subscribe<BindableBase, NavigationParameters>(this, "DashboardChatTapped",
                async (sender, parameters) => { await _navigationService.NavigateAsync("MessagePhonePage", parameters, false, false); });

            // The message page reports a change, so the active list is reloaded; false is passed
            // even when the archive is shown.
            MessagingCenter.Subscribe<MessagePhonePageViewModel>(this, "ChatUpdated", async (sender) =>
            {
                await RefreshLocalData(false);
            });
            // Puts the current user's new image on the matching participant in every chat of the
            // current list, so open chats show the new picture without a reload.
            MessagingCenter.Subscribe<UserInformationPageViewModel>(this, "UserPictureChanged", (sender) =>
            {
                var fi = _currentUserManager.CurrentUser.image;
                var id = CurrentUserManager.Instance.CurrentUser.openId;
                foreach (var chat in Chats)
                {
                    var user = chat.participants.FirstOrDefault(u => u.openId == CurrentUserManager.Instance.CurrentUser.openId);
                    if (user != null) user.image = fi;
                }
            });
        }


        /// <summary>
        /// async void and started from the constructor. Everything before the first await runs at
        /// once: commands, event subscriptions, data managers, the title and the hidden tour view.
        /// The ping, the first local load and both remote requests follow asynchronously.
        /// </summary>
        private async void BaseInit()
        {
            RefreshDataCommand = new DelegateCommand(RefreshRemoteData);
            AddGroupCommand = new DelegateCommand(AddGroup);

            OnSearchClickedCommand = new DelegateCommand(OnSearchClicked);
            OnSearchTextEnterCommand = new DelegateCommand<string>(OnSearchTextEntered);

            ShowTourenanzeigeCommand = new DelegateCommand(OpenTourenanzeige);
            ShowChatsCommand = new DelegateCommand(ShowChats);


            // These four handlers are the same delegates that UnsubscribeEvents removes on logout.
            _eventAggregator.GetEvent<WebsocketProcessMessage>().Subscribe(OnWebsocketProcessMessage);
            _eventAggregator.GetEvent<DatabaseMessages>().Subscribe(OnDatabaseMessages);
            _eventAggregator.GetEvent<CommonMessages>().Subscribe(OnCommonMessages);
            _eventAggregator.GetEvent<OpenImageEvent>().Subscribe(OpenImage);


            _remoteDataManager = new RemoteDataManager(_websocketManager, _eventAggregator, _mitaroLogger);
            _localDataManager = new SqliteLocalDataManager(_mitaroLogger);

            Title = AppResources.aktive_chats;

            IsTourenanzeigeVisible = false;

            await _chatRestful.ping();
            // The timer callback returns true, so the ping repeats every five minutes for the life
            // of the app; this repeated ping is not awaited.
            Device.StartTimer(TimeSpan.FromMinutes(5.0), () =>
            {
                _chatRestful.ping();
                return true;
            });

            // The stored chats are shown first, and then chats and tours are requested from the
            // server; the replies arrive as socket events handled in
            // OnWebsocketProcessMessageImpl.
            await RefreshLocalData(_isArchivedChats);
            RefreshRemoteData();
            RefreshRemoteDataTouren();
        }

        private void UnsubscribeEvents()
        {
            _eventAggregator.GetEvent<WebsocketProcessMessage>().Unsubscribe(OnWebsocketProcessMessage);
            _eventAggregator.GetEvent<DatabaseMessages>().Unsubscribe(OnDatabaseMessages);
            _eventAggregator.GetEvent<CommonMessages>().Unsubscribe(OnCommonMessages);
            _eventAggregator.GetEvent<OpenImageEvent>().Unsubscribe(OpenImage);
        }


        /// <summary>
        /// When offline it returns without touching IsBusy. When online it raises IsBusy, and that
        /// flag is only cleared by a later local reload, such as the GET_CHATS event.
        /// </summary>
        public void RefreshRemoteData()
        {
            if (!CommonUtils.isInternetAvailable())
                return;

            IsBusy = true;
            _remoteDataManager.requestChats();
        }

        /// <summary>
        /// Only raises and clears the busy and refreshing flags. The chats it loads are discarded,
        /// and the visible list is rebuilt by OnTextChanged using the current search text; it is
        /// awaited, so callers see the replaced list.
        /// </summary>
        public async Task RefreshLocalData(bool showArchivedChats)
        {
            // Both flags are raised before waiting on the lock, so a queued refresh already shows
            // the spinner.
            IsBusy = true;
            IsRefreshing = true;

            // Overlapping refreshes each read the store and replace the list in their own order,
            // so a list read before the latest change could be shown last.
            await _refreshLock.WaitAsync();
            try
            {
                if (showArchivedChats)
                    await _localDataManager.getArchivedChats();
                else
                    await _localDataManager.getAllChats();

                await OnTextChanged(Suchtext);
            }
            finally
            {
                _refreshLock.Release();
            }

            // The flags are cleared on the main thread after the lock is released, because they
            // are bound to the view.
            Device.BeginInvokeOnMainThread(() =>
            {
                IsRefreshing = false;
                IsBusy = false;
            });
        }

        /// <summary>
        /// Sends the total of unread messages across the shown chats. For example, chats with 3, 0
        /// and 2 unread send 5. Filtering out the zeros does not change the sum. Nothing is sent
        /// while Chats is null.
        /// </summary>
        private void UpdateBadgeCount()
        {
            if (Chats != null)
            {
                long countNewMessages = Chats.Where(c => c.countNewMessages != 0).Sum(n => n.countNewMessages);
                MessagingCenter.Send<BindableBase, long>(this, "MESSAGE_UPDATE_BADGE_COUNT", countNewMessages);
            }
        }

        /// <summary>
        /// async void entry point for the event aggregator; the Task-returning Impl does the work
        /// and catches its own exceptions.
        /// </summary>
        public async void OnWebsocketProcessMessage(AntwortDto antwortDto)
        {
            await OnWebsocketProcessMessageImpl(antwortDto);
        }

        /// <summary>
        /// Dispatches on the event name. Most chat events just reload the local list. GET_TOURS
        /// rebuilds the tour view, CHAT_USERS_DEL also shows the server's message, CHAT_UPDATE
        /// refreshes tours when the chat belongs to one, and USERSTATUS_CHANGED updates one chat's
        /// status in place.
        /// </summary>
        public async Task OnWebsocketProcessMessageImpl(AntwortDto antwortDto)
        {
            try
            {
                if (antwortDto.socketevent == SocketEventsEnm.GET_TOURS.Name)
                {
                    // The tour lists are bound to the view and also rebuilt by OnTextChanged on the
                    // main thread; rebuilt here on the socket's thread at the same time, they were
                    // torn (null groups, a changed collection while enumerated).
                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        // This async lambda is not awaited by the dispatcher, so errors are caught
                        // and logged inside it rather than by the outer catch.
                        try
                        {
                            await RefreshLocalDataTouren(false);
                        }
                        catch (Exception ex)
                        {
                            _mitaroLogger.Error(ex.Message, ex);
                        }
                    });
                }
                else if (antwortDto.socketevent == SocketEventsEnm.CHAT_CREATE_OBSERVES.Name)
                {
                    await RefreshLocalData(_isArchivedChats);
                }
                else if (antwortDto.socketevent == SocketEventsEnm.CHAT_USERS_DEL.Name)
                {
                    // The removal result is shown as a success or error bar on the main thread;
                    // the list is reloaded and ChatDeleted is sent even when parsing gives null.
                    var actionAntwortDto = await JsonParser.ParseActionAntwortDtoAsync(antwortDto.data.ToString());
                    if (actionAntwortDto != null)
                    {
                        if (!actionAntwortDto.error)
                        {
                            Device.BeginInvokeOnMainThread(() => { DependencyServiceManager.DependencyService.Get<IMessageBar>().showMessage("", actionAntwortDto.message, MessageTypeEnm.Success); });
                        }
                        else
                        {
                            _mitaroLogger.Error(actionAntwortDto.message, null);
                            Device.BeginInvokeOnMainThread(() => { DependencyServiceManager.DependencyService.Get<IMessageBar>().showMessage("Fehler", actionAntwortDto.message, MessageTypeEnm.Error); });
                        }
                    }

                    await RefreshLocalData(_isArchivedChats);
                    MessagingCenter.Send(this, "ChatDeleted");
                }
                else if (antwortDto.socketevent == SocketEventsEnm.CHAT_USERS_UPDATE.Name)
                {
                    await RefreshLocalData(_isArchivedChats);
                }
                else if (antwortDto.socketevent == SocketEventsEnm.CHAT_UPDATE.Name)
                {
                    try
                    {
                        var antwortChatDto = await JsonParser.ParseAntwortChatDto(antwortDto.data.ToString());
                        var chatDto = antwortChatDto.chatDto;
                        // When the updated chat is in any tour group, tours are requested from the
                        // server and the method returns from inside both loops, so the chat list
                        // is not reloaded for it.
                        if (AllTours != null)
                        {
                            foreach (var tourChatGroup in AllTours)
                            {
                                foreach (var chatListItem in tourChatGroup)
                                {
                                    if (chatDto.chatId == chatListItem.chatId)
                                    {
                                        RefreshRemoteDataTouren();
                                        return;
                                    }
                                }
                            }
                        }

                        await RefreshLocalData(_isArchivedChats);
                    }
                    catch (Exception ex)
                    {
                        _mitaroLogger.Error(ex.Message, ex);
                    }
                }
                else if (antwortDto.socketevent == SocketEventsEnm.GET_CHATS.Name)
                {
                    await RefreshLocalData(_isArchivedChats);
                }
                else if (antwortDto.socketevent == SocketEventsEnm.GET_CHATS_PERIOD.Name)
                {
                    await RefreshLocalData(_isArchivedChats);
                }
                else if (antwortDto.socketevent == SocketEventsEnm.GET_CHAT.Name)
                {
                    await RefreshLocalData(_isArchivedChats);
                }
                else if (antwortDto.socketevent == SocketEventsEnm.CHAT_CREATE.Name)
                {
                    await RefreshLocalData(_isArchivedChats);
                }
                else if (antwortDto.socketevent == SocketEventsEnm.USERSTATUS_CHANGED.Name)
                {
                    var userStatusDto = await JsonParser.ParseUserStatusDtoAsync(antwortDto.data.ToString());
                    if (userStatusDto != null)
                    {
                        if (Chats != null && Chats.Count != 0)
                        {
                            //Einzelchat raussuchen, in dem der Teilnehmer ist, von dem der Status sich geändert hat
                            var einzelchat = Chats.Where(c => !c.gruppenChat)
                                .FirstOrDefault(e => e.participants.Contains(e.participants.FirstOrDefault(ep => ep.openId == userStatusDto.OpenId)));
                            // The chat is the first non-group chat that has a participant with the
                            // reported openId; its status is set on the main thread because it is
                            // bound.
                            if (einzelchat != null)
                            {
                                Device.BeginInvokeOnMainThread(() => { einzelchat.participantStatus = userStatusDto.State; });
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _mitaroLogger.Error(ex.Message, ex);
            }
        }

        /// <summary>
        /// async void entry point for database messages that forwards to the awaitable Impl.
        /// </summary>
        public async void OnDatabaseMessages(string message)
        {
            await OnDatabaseMessagesImpl(message);
        }

        /// <summary>
        /// Only DATABASE_DELETED and CHATS_REFRESHED trigger a reload, both in the current archive
        /// mode; null, empty or other messages are ignored.
        /// </summary>
        public async Task OnDatabaseMessagesImpl(string message)
        {
            if (string.IsNullOrEmpty(message))
                return;

            if (message == "DATABASE_DELETED")
            {
                await RefreshLocalData(_isArchivedChats);
            }
            else if (message == "CHATS_REFRESHED")
            {
                await RefreshLocalData(_isArchivedChats);
            }
        }

        /// <summary>
        /// CACHE_EMPTIED asks the server for chats again, and the reply refills the store and the
        /// list.
        /// </summary>
        public void OnCommonMessages(string message)
        {
            if (string.IsNullOrEmpty(message))
                return;

            if (message == "CACHE_EMPTIED")
            {
                RefreshRemoteData();
            }
        }

        private async void OpenImage(NavigationParameters parameters)
        {
            await _navigationService.NavigateAsync("ImageVollbildPage", parameters);
        }

        /// <summary>
        /// Leaving the page always resets it to active chats, so the next visit shows them unless
        /// the archive parameter is passed again, and ends the selection of a pushed chat.
        /// </summary>
        public void OnNavigatedFrom(INavigationParameters parameters)
        {
            // Clearing the push chat id also stops OnNavigatedTo from forcing a remote refresh for
            // that push on the next visit.
            _isArchivedChats = false;
            Title = AppResources.aktive_chats;
            _pushNotificationManager.PushNotificationChatId = 0;
        }


        public void OnNavigatingTo(INavigationParameters parameters)
        {
            
        }


        /// <summary>
        /// Reads the navigation parameters, reloads the list, leaves an empty result, and decides
        /// on a remote refresh. The archive key takes precedence, so a created chat is only opened
        /// when the archive key is absent.
        /// </summary>
        public async void OnNavigatedTo(INavigationParameters parameters)
        {
            if (parameters != null)
            {
                if (parameters.ContainsKey(PARAM_IS_ARCHIVCHATS))
                {
                    _isArchivedChats = true;
                    Title = AppResources.archived_chats;
                }
                else if (parameters.ContainsKey("NAVPARAMKEY_IS_CHAT_CREATED") && parameters.GetValue<bool>("NAVPARAMKEY_IS_CHAT_CREATED"))
                {
                    if (parameters.ContainsKey("NAVPARAMKEY_CREATED_CHAT"))
                    {
                        // Opens the newly created chat at once, before the list reload below.
                        OnListItemSelected(parameters.GetValue<ChatDto>("NAVPARAMKEY_CREATED_CHAT"));
                    }
                }
            }


            await RefreshLocalData(_isArchivedChats);

            // A null list, or an empty list in archive mode, shows the no-archived-chats alert and
            // goes back. An empty active list stays on the page.
            if (Chats == null || (_isArchivedChats && Chats != null && Chats.Count == 0))
            {
                Device.BeginInvokeOnMainThread(async () =>
                {
                    await _dialogService.DisplayAlertAsync(AppResources.no_chats_title, AppResources.no_archived_chats_message, "OK");
                    await _navigationService.GoBackAsync(null, false, false);
                });
            }
            // The remote refresh runs on the first visit in the process or while a
            // push-notification chat is pending.
            if (_first || _pushNotificationManager.PushNotificationChatId != 0)
            {
                _first = false;
                RefreshRemoteData();
            }
        }




        /// <summary>
        /// Asks for confirmation, labelled as leaving a group or deleting a single chat. When
        /// offline the confirmed delete does nothing. When online the chat is removed from the
        /// shown list at once, the deletion is published with the chat id, and it is sent over the
        /// socket.
        /// </summary>
        public async void OnDeleteChatClicked(ChatDto chat)
        {
            try
            {
                string alertAction;
                if (chat.gruppenChat)
                {
                    alertAction = AppResources.gruppe_verlassen;
                }
                else
                {
                    alertAction = AppResources.delete_chat;
                }

                var delete = await _dialogService.DisplayAlertAsync(AppResources.chat_verlassen_title,
                    AppResources.chat_verlassen_message, alertAction, AppResources.abbrechen);
                if (delete)
                {
                    if (CommonUtils.isInternetAvailable())
                    {
                        Chats.Remove(chat);
                        _eventAggregator.GetEvent<DeleteChatNotificationEvent>().Publish(chat.chatId);
                        _websocketManager.deleteChat(chat.chatId);
                    }
                }
            }
            catch (Exception ex)
            {
                _mitaroLogger.Error(ex.Message, ex);
            }
        }

        /// <summary>
        /// Finds the tapped header's position in ExpandedTours and flips Expanded on AllTours at
        /// that same position. This relies on UpdateListContent building ExpandedTours in AllTours
        /// order.
        /// </summary>
        public void OnHeaderTapped(TourChatGroup tourChatGroup)
        {
            var origGroup = ExpandedTours.FirstOrDefault(t => t.tourId == tourChatGroup.tourId);
            var index = ExpandedTours.IndexOf(origGroup);
            AllTours[index].Expanded = !AllTours[index].Expanded;
            // false is passed so that, while not busy, the remembered expanded ids do not reopen
            // the tour just collapsed.
            UpdateListContent(false);
        }

        /// <summary>
        /// Builds ExpandedTours from AllTours, one new group per tour with the same id and title,
        /// holding the chats only when the tour is expanded. It does nothing while Touren is null;
        /// ValidateTouren sets AllTours whenever Touren is set.
        /// </summary>
        private void UpdateListContent(bool isTextChanged)
        {
            if (Touren != null)
            {
                var myTours = new List<TourChatGroup>();
                foreach (var tourChatGroup in AllTours)
                {
                    try
                    {
                        var myGroup = new TourChatGroup
                        {
                            tourId = tourChatGroup.tourId,
                            formattedTitle = tourChatGroup.formattedTitle
                        };
                        // Parsed as (IsBusy | isTextChanged) && count > 0. During a socket-driven
                        // rebuild, where IsBusy is true, or a search-driven one, tours whose ids
                        // were remembered are marked expanded on AllTours again. A header tap
                        // while not busy keeps its toggle.
                        if (IsBusy | isTextChanged && _expandedTourIds.Count > 0)
                        {
                            foreach (var expandedTourId in _expandedTourIds)
                            {
                                if (tourChatGroup.tourId == expandedTourId)
                                {
                                    tourChatGroup.Expanded = true;
                                    break;
                                }
                            }
                        }

                        if (tourChatGroup.Expanded)
                        {
                            myGroup.Expanded = tourChatGroup.Expanded;
                            foreach (var chatDto in tourChatGroup)
                            {
                                myGroup.Add(chatDto);
                            }
                        }

                        myTours.Add(myGroup);
                    }
                    catch (Exception ex)
                    {
                        _mitaroLogger.Error(ex.Message, ex);
                    }
                }

                ExpandedTours = new ObservableCollection<TourChatGroup>(myTours);
            }
        }

        /// <summary>
        /// Marks the chat as selected in both the chat manager and the bound list, clears its
        /// unread count and stored copy, and opens the message page with the chat as PARAM_CHAT.
        /// </summary>
        public async void OnListItemSelected(ChatDto chat)
        {
            try
            {
                _chatManager.SelectedChatDto = chat;
                _lastSelectedChatListItem = chat;
                SelectedChatListItem = _lastSelectedChatListItem;

                RefreshCountNewMessages(chat);

                var parameters = new NavigationParameters();
                parameters.Add("PARAM_CHAT", chat);
                // Cleared so the message page does not take this as a newly created chat.
                _chatManager.CreatedChatDto = null;

                await _navigationService.NavigateAsync("MessagePhonePage", parameters, false, false);

            }
            catch (Exception ex)
            {
                _mitaroLogger.Error(ex.Message, ex);
            }
        }

        private async void AddGroup()
        {
            await _navigationService.NavigateAsync("ChatsCreatePage", null, false, false);
        }

        /// <summary>
        /// Only shows the search bar; filtering starts when text is entered.
        /// </summary>
        private void OnSearchClicked()
        {
            IsSearchBarVisible = true;
        }

        private void OnSearchTextEntered(string eingabe)
        {
            // The search text is stored after the reload has started.
            OnTextChanged(eingabe);

            Suchtext = eingabe;
        }

        /// <summary>
        /// Reloads the chat list from local storage, filtered by name when eingabe is not empty,
        /// then rebuilds the tour view. The returned task ends once the list is replaced.
        /// </summary>
        private async Task OnTextChanged(string eingabe)
        {
            // Without search text the whole active or archived list is loaded; with text the name
            // query of the same mode is used.
            List<ChatDto> chats = new List<ChatDto>();
            if (string.IsNullOrEmpty(eingabe))
            {
                if (_isArchivedChats)
                    chats = await _localDataManager.getArchivedChats();
                else
                    chats = await _localDataManager.getAllChats();
            }
            else
            {
                if (_isArchivedChats)
                {
                    var chatsByName = await _localDataManager.getArchivedChatsByName(eingabe);
                    chats = new List<ChatDto>(chatsByName);
                }
                else
                {
                    var chatsByName = await _localDataManager.getChatsByName(eingabe);
                    chats = new List<ChatDto>(chatsByName);
                }
            }

            // Runs the list replacement on the main thread and awaits it, so the returned task
            // covers the rebuilt tours too.
            await Device.InvokeOnMainThreadAsync(async () =>
            {
                IsDataNotAvailable = !DataListChecker.CheckForExistingData(chats);

                //Wenn kein Bild vorhanden: alle mit Platzhalter setzen.
                chats.Where(u => u.image == null).ToList().Select(c =>
                {
                    // The trailing ToList forces the Select to run, which is what writes the
                    // placeholder image into each chat without one.
                    c.image = "placeholder_image_large.png";
                    return c;
                }).ToList();

                Chats = new ObservableCollection<ChatDto>(chats);
                // A chat opened from a push notification is selected in each list shown that holds
                // it, and its badge is cleared, until the page is left (OnNavigatedFrom).
                var pushChat = Chats.FirstOrDefault(c => c.chatId == _pushNotificationManager.PushNotificationChatId);
                // Checked against a nonzero id, because the chat list may not contain a chat with
                // id 0.
                if (_pushNotificationManager.PushNotificationChatId != 0 && pushChat != null)
                {
                    SelectedChatListItem = pushChat;
                    SelectedChatListItem.countNewMessages = 0;
                }

                // true marks this as a search-driven tour rebuild, so RefreshLocalDataTouren
                // leaves IsBusy false and UpdateListContent reopens the remembered tours.
                await RefreshLocalDataTouren(true);

                CountAllChats = Chats.Count;

                // An empty result for a non-empty search shows the no-results state instead of the
                // no-data state. For example, searching "x" with 0 matches sets IsNoResults true
                // and IsDataNotAvailable false.
                if (CountAllChats == 0 && !string.IsNullOrEmpty(eingabe))
                {
                    IsDataNotAvailable = false;
                    IsNoResults = true;
                }
                else
                {
                    IsNoResults = false;
                    IsDataNotAvailable = !DataListChecker.CheckForExistingData(chats);
                }
            });
        }

        /// <summary>
        /// When offline it builds the tour view from the stored tours. When online it only requests
        /// tours, and the view is filled when the GET_TOURS event arrives. In both cases the page
        /// switches to the tour filter.
        /// </summary>
        private async void OpenTourenanzeige()
        {
            try
            {
                if (!CommonUtils.isInternetAvailable())
                {
                    var touren = await _localDataManager.GetTouren();
                    Touren = new ObservableCollection<TourDto>(touren);
                    await ValidateTouren();
                }
                else
                {
                    RefreshRemoteDataTouren();
                }

                IsFilterTouren = true;
            }
            catch (Exception ex)
            {
                _mitaroLogger.Error(ex.Message, ex);
            }
        }

        /// <summary>
        /// Reloads the chat list through OnNavigatedTo with no parameters, which leaves the archive
        /// mode as it is, and switches back to the chat filter. OnNavigatedTo is async void, so the
        /// flag changes before the reload ends.
        /// </summary>
        public void ShowChats()
        {
            try
            {
                OnNavigatedTo(null);
                IsFilterTouren = false;
            }
            catch (Exception ex)
            {
                _mitaroLogger.Error(ex.Message, ex);
            }
        }

        

        /// <summary>
        /// Like RefreshRemoteData but for tours: when offline nothing happens, and when online
        /// IsBusy stays raised until RefreshLocalDataTouren lowers it.
        /// </summary>
        public void RefreshRemoteDataTouren()
        {
            if (!CommonUtils.isInternetAvailable())
            {
                return;
            }

            IsBusy = true;
            _remoteDataManager.RequestTours();
        }

        /// <summary>
        /// Rebuilds the tour view from the store while keeping expansion and selection. It first
        /// remembers the ids of the expanded tours and the selected chat. It then reloads Touren,
        /// rebuilds AllTours and ExpandedTours, and finally selects the chat with the same id among
        /// the new objects. isTextChanged false means a socket-driven rebuild, which sets IsBusy so
        /// UpdateListContent restores the remembered expansions.
        /// </summary>
        private async Task RefreshLocalDataTouren(bool isTextChanged)
        {
            try
            {
                var currentSelectedChat = _selectedChatListItem;

                IsBusy = !isTextChanged;

                // The remembered ids are only replaced when a previous view exists, so an empty
                // view keeps the last known set.
                if (ExpandedTours != null && ExpandedTours.Count > 0)
                {
                    _expandedTourIds.Clear();

                    foreach (var expandedTourDto in ExpandedTours)
                    {
                        if (expandedTourDto.Expanded)
                        {
                            _expandedTourIds.Add(expandedTourDto.tourId);
                        }
                    }
                }

                var touren = await _localDataManager.GetTouren();
                Touren = new ObservableCollection<TourDto>(touren);

                await ValidateTouren();
                UpdateListContent(isTextChanged);

                // The rebuild creates new chat objects, so the selection is moved to the new
                // instance by chatId and its unread count is cleared.
                if (currentSelectedChat != null)
                {
                    foreach (var tourDto in ExpandedTours)
                    {
                        foreach (var chatDto in tourDto)
                        {
                            if (chatDto.chatId == currentSelectedChat.chatId)
                            {
                                SelectedChatListItem = chatDto;
                                break;
                            }

                            if (SelectedChatListItem == chatDto)
                                break;
                        }
                    }

                    if (SelectedChatListItem != null)
                        SelectedChatListItem.countNewMessages = 0;
                }

                IsBusy = false;
            }
            catch (Exception ex)
            {
                _mitaroLogger.Error(ex.Message, ex);
            }
        }

        /// <summary>
        /// Rebuilds AllTours from Touren, keeping only chats whose name or patient name contains
        /// Suchtext (case-insensitive) when a search is active. Touren are compared by the
        /// lastRefresh of the first entry only; if that day is not today, the stored tours are
        /// deleted and AllTours stays empty, so CountCalrerelChats becomes 0.
        /// </summary>
        private async Task ValidateTouren()
        {
            // Nothing is rebuilt while Touren is null, so AllTours and the count keep their last
            // values.
            if (Touren != null)
            {
                int tourChatCount = 0;
                var first = Touren.FirstOrDefault();
                AllTours = new ObservableCollection<TourChatGroup>();

                if (first != null)
                {
                    // lastRefresh is used as DateTime ticks; only its date is compared with today.
                    var d = new DateTime(first.lastRefresh);
                    if (d.Date != DateTime.Today.Date)
                    {
                        await _localDataManager.DeleteTourDtos();
                    }
                    else
                    {
                        foreach (var touren in Touren)
                        {
                            var chatByTourId = new TourChatGroup
                            {
                                tourId = touren.tourId,
                                formattedTitle = touren.formattedTitle
                            };
                            // Chats within each tour are ordered newest activity first.
                            foreach (var chat in touren.chats.OrderByDescending(c => c.lastActivity).ToList())
                            {
                                // The tour keeps its chats as JSON, which leaves out the
                                // patient, so the locally stored client is attached here.
                                if (chat.patientId != 0 && chat.patient == null)
                                {
                                    // The patient is loaded from the store so the search below can
                                    // also match its formattedName.
                                    chat.patient = await _localDataManager.getKlient(chat.patientId);
                                }
                                if (!string.IsNullOrEmpty(Suchtext))
                                {
                                    // A match on the chat name or, when a patient is attached, on
                                    // the patient name is enough; the comparison is
                                    // case-insensitive through ToLower.
                                    if (chat.name.ToLower().Contains(Suchtext.ToLower()) || (chat.patient != null && chat.patient.formattedName.ToLower().Contains(Suchtext.ToLower())))
                                    {
                                        chatByTourId.Add(chat);
                                        tourChatCount++;
                                    }
                                }
                                else
                                {
                                    chatByTourId.Add(chat);
                                    tourChatCount++;
                                }
                            }

                            // A tour is added even when the search left it with no chats, so its
                            // header still shows.
                            AllTours.Add(chatByTourId);
                        }
                    }
                }

                CountCalrerelChats = tourChatCount;
            }
        }

        private void RefreshCountNewMessages(ChatDto chat)
        {
            // Anzahl Nachrichten auf sich selbst zurücksetzen (damit badge im MessagePage ausgeblendet wird)
            chat.countNewMessages = 0;
            // The cleared count is also written to the store, so a later reload does not bring the
            // old count back.
            _localDataManager.saveChatDto(chat);
        }

        /// <summary>
        /// With no chat, it alerts and returns. A group chat opens its info page. A single chat
        /// opens the profile of its first participant whose openId differs from the current user.
        /// </summary>
        public async void OnImageClicked(ChatDto selectedChatDto)
        {
            if (selectedChatDto == null)
            {
                await _dialogService.DisplayAlertAsync(AppResources.achtung, AppResources.kein_chat_ausgewaehlt,
                    "OK");
                return;
            }

            var parameters = new NavigationParameters();
            if (selectedChatDto.gruppenChat)
            {
                parameters.Add("PARAM_CHAT", selectedChatDto);
                await _navigationService.NavigateAsync("ChatInformationPage", parameters, false, false);
            }
            else
            {
                var user = selectedChatDto.participants.FirstOrDefault(p => p.openId != _currentUserManager.CurrentUser.openId);
                parameters.Add("PARAM_USERINFO", user);
                await _navigationService.NavigateAsync("UserInformationPage", parameters, false, false);
            }
        }

        /// <summary>
        /// Opens a chat from the tour view. Unlike OnListItemSelected it does not set the chat
        /// manager's selection or the bound selected item; it only clears the unread count and
        /// navigates.
        /// </summary>
        public async void OnTourSelected(ChatDto chat)
        {
            _lastSelectedChatListItem = chat;
            RefreshCountNewMessages(chat);
            var parameters = new NavigationParameters();
            parameters.Add("PARAM_CHAT", chat);
            await _navigationService.NavigateAsync("MessagePhonePage", parameters, false, false);
        }

        /// <summary>
        /// Each time the page appears, chats are requested from the server, and nothing happens
        /// when offline.
        /// </summary>
        public void OnAppearing()
        {
            RefreshRemoteData();
        }

        /// <summary>
        /// Leaving the page by disappearing resets the same state as navigating away: active mode,
        /// title and pending push chat.
        /// </summary>
        public void OnDisappearing()
        {
            OnNavigatedFrom(null);
        }
    }
}
