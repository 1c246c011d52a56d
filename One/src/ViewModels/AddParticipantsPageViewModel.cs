/*
 * View model for a page that picks chat participants, either for a new chat or to invite users
 * into an existing one. OnPageItemChanged takes services and shared state from a
 * GroupCarouselViewPageItem, then loads users from the local store or, when IsUebergabebuch is
 * set, requests them over the websocket; that answer arrives later through
 * OnWebsocketProcessMessage. Both paths end in ValidateUsers, which filters the list, puts an
 * "Alle" entry first, carries earlier selections over and publishes the result on PageItem.
 * Search, toggling and AddParticipants then work on PageItem.Users, so OnPageItemChanged must run
 * before any of them.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Mitaro3Toolkit;
using Prism.Events;
using Prism.Mvvm;
using Prism.Navigation;
using Prism.Services;
using Xamarin.Forms;

namespace One.ViewModels
{
    public class AddParticipantsPageViewModel : BindableBase, INavigationAware, IPageNavigationAware
    {
        /// <summary>
        /// Full validated list, "Alle" entry included; OnTextChanged always filters from this,
        /// never from the currently shown PageItem.Users.
        /// </summary>
        private ObservableCollection<UserDto> _allUsers;
        private ILocalDataManager _localDataManager;
        private IMitaroLogger _mitaroLogger;
        private INavigationService _navigationService;
        private IWebsocketManager _websocketManager;
        private IEventAggregator _eventAggregator;
        private ChatDto _selectedChat;
        private IPageDialogService _dialogService;
        /// <summary>
        /// Snapshot of PageItem.Users whose isSelected flags are copied onto the rebuilt list;
        /// ValidateUsers reassigns it from PageItem.Users before using it.
        /// </summary>
        private List<UserDto> _alreadySelectedUsers;
        private bool _isBusy;
        private bool _isUebergabebuch = false;
        private bool _isNoResults = false;
        private IChatRestful _chatRestful;
        private RemoteDataManager _remoteDataManager;
        private GroupCarouselViewPageItem _pageItem;
        private ICurrentUserManager _currentUsermanager;

        public bool IsNoResults
        {
            get
            {
                return _isNoResults;
            }
            set
            {
                if (_isNoResults == value)
                {
                    return;
                }

                SetProperty(ref _isNoResults, value);
            }
        }

        public ObservableCollection<UserDto> AllUsers
        {
            get { return _allUsers; }
            set
            {
                if (Equals(AllUsers, value))
                {
                    return;
                }

                SetProperty(ref _allUsers, value);
            }
        }

        public ChatDto SelectedChat
        {
            get { return _selectedChat; }
            set
            {
                if (Equals(_selectedChat, value))
                {
                    return;
                }

                SetProperty(ref _selectedChat, value);
            }
        }

        public bool IsBusy
        {
            get
            {
                return _isBusy;
            }
            set
            {
                if (_isBusy == value)
                {
                    return;
                }

                SetProperty(ref _isBusy, value);
            }
        }

        public bool IsUebergabebuch
        {
            get
            {
                return _isUebergabebuch;
            }

            set
            {
                if (_isUebergabebuch == value)
                {
                    return;
                }

                SetProperty(ref _isUebergabebuch, value);
                // RowHeightPatientenbutton is computed from this flag, so its change notification
                // has to be raised by hand here.
                RaisePropertyChanged("RowHeightPatientenbutton");
            }
        }

        public GroupCarouselViewPageItem PageItem
        {
            get
            {
                return _pageItem;
            }

            set
            {
                if (Equals(_pageItem, value))
                {
                    return;
                }

                SetProperty(ref _pageItem, value);
            }
        }

        /// <summary>
        /// Row height is 30 when IsUebergabebuch is set and 0 otherwise, which collapses the row.
        /// </summary>
        public double RowHeightPatientenbutton
        {
            get
            {
                if (IsUebergabebuch)
                {
                    return 30;
                }

                return 0;
            }
        }

        /// <summary>
        /// Both organisation messages reload the list, but RefreshLocalData returns early until
        /// OnPageItemChanged has set PageItem and the managers.
        /// </summary>
        public AddParticipantsPageViewModel()
        {
            MessagingCenter.Subscribe<Xamarin.Forms.Application>(
                        this,
                        "USER_TO_ORGANISATION_ADDED",
                        (sender) =>
                        {
                            RefreshLocalData();
                        });

            MessagingCenter.Subscribe<Xamarin.Forms.Application>(
                this,
                "USER_REMOVED_FROM_ORGANISATION",
                (sender) =>
                {
                    RefreshLocalData();
                });
        }

        /// <summary>
        /// async void wrapper so the method fits the Action&lt;AntwortDto&gt; that the Prism event
        /// subscription takes.
        /// </summary>
        private async void OnWebsocketProcessMessage(AntwortDto antwortDto)
        {
            await OnWebsocketProcessMessageImpl(antwortDto);
        }

        private async Task OnWebsocketProcessMessageImpl(AntwortDto antwortDto)
        {
            // Only employee-list responses are handled; every other socket event is ignored.
            if (antwortDto.socketevent == SocketEventsEnm.GET_MITARBEITER.Name)
            {
                List<UserDto> newUsers = await JsonParser.ParseUserDtosAsync(antwortDto.data.ToString());
                Mitaro3Toolkit.DependencyServiceManager.DependencyService.Get<IChatRestful>();
                // Copy image for existing users
                List<UserDto> allUsers = await _localDataManager.getAllUsers();
                // Mutates each new user in place; the trailing ToList forces the lazy Select to
                // run. A user with no stored match by openId gets a null image, which
                // ValidateUsers later replaces with the placeholder.
                newUsers.Select(c =>
                {
                    c.image = allUsers.FirstOrDefault(n => n.openId == c.openId)?.image;
                    return c;
                }).ToList();

                ValidateUsers(newUsers);
            }
        }

        /// <summary>
        /// Sets IsBusy here; ValidateUsers clears it once the list is published.
        /// </summary>
        private async void RefreshLocalData()
        {
            if (PageItem == null || _localDataManager == null || _currentUsermanager == null)
            {
                return;
            }
            IsBusy = true;
            ValidateUsers(await _localDataManager.getAllUsers());
        }

        /// <summary>
        /// Example: users [current user, A, B] with chat participants [B] become [A], then [Alle,
        /// A]; if A was selected in the previous PageItem.Users, A.isSelected is restored.
        /// </summary>
        private void ValidateUsers(List<UserDto> users)
        {
            // Taken before PageItem.Users is replaced further down, so the old selection flags are
            // still available.
            _alreadySelectedUsers = PageItem.Users?.ToList();
            if (users == null)
            {
                users = new List<UserDto>();
            }
            // remove current user from list
            users = users.Where(u => u.openId != _currentUsermanager.CurrentUser.openId).ToList();
            if (users == null)
            {
                users = new List<UserDto>();
            }
            // remove users already in the chat
            if (SelectedChat != null)
            {
                users = users.Where(u => !SelectedChat.participants.Any(p => p.openId == u.openId)).ToList();
            }
            // AddAllElement inserts the "Alle" entry at index 0 unless one is already present.
            users = AddAllElement(users.Where(u => u.openId != _currentUsermanager.CurrentUser.openId).ToList());
            if (_alreadySelectedUsers != null)
            {
                foreach (UserDto selectedUser in _alreadySelectedUsers)
                {
                    UserDto userItem = users.FirstOrDefault(u => u.openId == selectedUser?.openId);
                    if (userItem != null && selectedUser != null)
                    {
                        userItem.isSelected = selectedUser.isSelected;
                    }
                }
            }

            // use a placeholder image for users without an image
            users.Where(u => u.image == null).ToList().Select(c =>
            {
                c.image = "placeholder_image_large.png";
                return c;
            }).ToList();

            PageItem.Users = new ObservableCollection<UserDto>(users);
            // A separate collection holding the same user objects, so later search filtering of
            // PageItem.Users does not shrink AllUsers.
            AllUsers = new ObservableCollection<UserDto>(PageItem.Users);
            PageItem.AllUsers = AllUsers;
            DisplayParticipants();
            PageItem.IsDataNotAvailable = !DataListChecker.CheckForExistingData(AllUsers);
            IsBusy = false;
        }

        /// <summary>
        /// Needs connectivity and at least one selected user other than "Alle", and alerts
        /// otherwise; the branch taken depends on whether a chat was passed in.
        /// </summary>
        private async void AddParticipants()
        {
            if (!CommonUtils.isInternetAvailable())
            {
                await _dialogService.DisplayAlertAsync(AppResources.achtung, AppResources.keine_internetverbindung, "OK");
                return;
            }
            // Only openIds of selected users. The "everyone" entry is never included.
            List<String> participants = GetParticipants();
            if (participants.Count == 0)
            {
                await _dialogService.DisplayAlertAsync(AppResources.achtung, AppResources.keine_teilnehmer, "OK");
                return;
            }

            //Mitarbeiter in einem neue Chat hinzufügen
            if (_selectedChat == null)
            {
                // For a new chat the whole selected UserDto objects are handed back, not just
                // their openIds.
                List<UserDto> teilnehmer = PageItem.Users.Where(u => u.isSelected && u.status != "alleListElement").ToList();
                INavigationParameters naviagtionParameters = new NavigationParameters();
                naviagtionParameters.Add("NAVPARAMKEY_REFRESH", true);
                naviagtionParameters.Add("PARAM_NAVIGATEDFROM", typeof(AddParticipantsPageViewModel));
                // Runs on the main thread; the message is sent only after GoBackAsync completes.
                Device.BeginInvokeOnMainThread(async () =>
                {
                    await _navigationService.GoBackAsync(naviagtionParameters, false, false);
                    MessagingCenter.Send<AddParticipantsPageViewModel, List<UserDto>>(this, "ParticipantsSelected", teilnehmer);
                });
            }

            //Mitarbeite nachträglich in einem existierenden Chatraum einladen
            else
            {
                //Send list of Selected/Checked Participants only
                _websocketManager.addUsers(_selectedChat.chatId, participants);
            }
        }


        /// <summary>
        /// The "Alle" row is identified by its status and never produces an openId.
        /// </summary>
        private List<string> GetParticipants()
        {
            List<String> teilnehmer = new List<String>();
            foreach (UserDto selectedUser in PageItem.Users.Where(u => u.isSelected && u.status != "alleListElement").ToList())
            {
                teilnehmer.Add(selectedUser.openId);
            }
            return teilnehmer;
        }

        /// <summary>
        /// Empty text restores the full list including "Alle". Otherwise the match is
        /// case-insensitive, and "Alle" and users without formattedName are excluded, e.g. "an"
        /// matches "Anna" but not "Alle".
        /// </summary>
        public void OnTextChanged(string newText)
        {
            if (string.IsNullOrEmpty(newText))
            {
                PageItem.Users = new ObservableCollection<UserDto>(_allUsers.Where(u => u.openId != _currentUsermanager.CurrentUser.openId).ToList());
            }
            else
            {
                PageItem.Users = new ObservableCollection<UserDto>(_allUsers.Where(u => u.formattedName != null && u.status != "alleListElement" && u.formattedName.ToLower().Contains(newText.ToLower()))
                    .Where(u => u.openId != _currentUsermanager.CurrentUser.openId).ToList());
            }

            // Sets the flag on PageItem, not this view model's own IsNoResults.
            if (PageItem.Users.Count == 0)
            {
                PageItem.IsNoResults = true;
            }
            else
            {
                PageItem.IsNoResults = false;
            }
        }

        /// <summary>
        /// Copies the services from the page item. Because the other handlers read PageItem, this
        /// has to run first.
        /// </summary>
        public async void OnPageItemChanged(GroupCarouselViewPageItem pageItem)
        {
            if (pageItem == null)
            {
                return;
            }
            PageItem = pageItem;
            _mitaroLogger = PageItem.mitaroLogger.getLogger();
            _navigationService = PageItem.navigationService;
            _websocketManager = PageItem.websocketManager;
            _eventAggregator = PageItem.eventAggregator;
            _dialogService = PageItem.dialogService;
            _chatRestful = PageItem.chatRestful;
            // New local and remote data managers are created on each call.
            _localDataManager = new SqliteLocalDataManager(_mitaroLogger);
            _remoteDataManager = new RemoteDataManager(_websocketManager, _eventAggregator, _mitaroLogger);
            _currentUsermanager = CurrentUserManager.Instance;
            IsUebergabebuch = PageItem.IsUebergabebuch;
            IsNoResults = PageItem.IsNoResults;
            PageItem.SelectedSegmentedButtonTitle = "Weiter";
            _alreadySelectedUsers = PageItem.Users?.ToList();
            // The subscription is removed only in OnDisappearing.
            _eventAggregator.GetEvent<WebsocketProcessMessage>().Subscribe(OnWebsocketProcessMessage);
            // Server path: with no connection it shows an alert and loads nothing, and IsBusy
            // stays false. Otherwise the reply is handled by OnWebsocketProcessMessage.
            if (IsUebergabebuch)
            {
                if (!CommonUtils.isInternetAvailable())
                {
                    await _dialogService.DisplayAlertAsync(AppResources.achtung, AppResources.keine_internetverbindung, "OK");
                    return;
                }
                IsBusy = true;
                _remoteDataManager.requestMitarbeiter();
            }
            else
            {
                RefreshLocalData();
            }
        }

        /// <summary>
        /// Counts selected entries without "Alle"; e.g. three selected users plus a ticked "Alle"
        /// give "3 " followed by the participant text.
        /// </summary>
        private void DisplayParticipants()
        {
            var count = 0;
            if (PageItem.Users == null)
            {
                return;
            }
            foreach (var user in PageItem.Users)
            {
                if (user.status != "alleListElement" && user.isSelected)
                {
                    count++;
                }
            }

            if (count > 0)
            {
                PageItem.Participants = count + " " + AppResources.participant;
            }
            else
            {
                PageItem.Participants = AppResources.keine_teilnehmer;
            }
        }

        /// <summary>
        /// The view toggles the selection itself; only the count is refreshed here.
        /// </summary>
        public void OnUserTapped(UserDto userDto)
        {
            DisplayParticipants();
        }

        /// <summary>
        /// Sets every entry in the current, possibly filtered, PageItem.Users, "Alle" included;
        /// users hidden by a search keep their state.
        /// </summary>
        public void OnAlleToggled(bool isChecked)
        {
            foreach (var user in PageItem.Users)
            {
                user.isSelected = isChecked;
            }

            DisplayParticipants();
        }

        /// <summary>
        /// A null input gives a new empty list, and a list already holding an "Alle" entry comes
        /// back unchanged, so repeated calls add only one.
        /// </summary>
        private List<UserDto> AddAllElement(List<UserDto> users)
        {
            if (users == null)
            {
                return new List<UserDto>();
            }
            if (users.Any(p => p.status == "alleListElement"))
            {
                return users;
            }
            UserDto userALLE = new UserDto
            {
                firstName = "Alle",
                lastName = "",
                status = "alleListElement",
                name = "Alle",
                image = "placeholder_image_large.png"
            };
            users.Insert(0, userALLE);
            return users;
        }

        public void OnNavigatedFrom(INavigationParameters parameters)
        {
        }

        /// <summary>
        /// RefreshLocalData runs whenever parameters is non-null, even if neither key is present.
        /// </summary>
        public void OnNavigatedTo(INavigationParameters parameters)
        {
            if (parameters != null)
            {
                if (parameters.ContainsKey("PARAM_CHAT"))
                {
                    SelectedChat = (ChatDto)parameters["PARAM_CHAT"];
                }
                if (parameters.ContainsKey("PARAM_SELECTED_USERS"))
                {
                    _alreadySelectedUsers = (List<UserDto>)parameters["PARAM_SELECTED_USERS"];
                }
                RefreshLocalData();
            }
        }

        public void OnAppearing()
        {
        }

        /// <summary>
        /// Relies on OnPageItemChanged having set _eventAggregator.
        /// </summary>
        public void OnDisappearing()
        {
            _eventAggregator.GetEvent<WebsocketProcessMessage>().Unsubscribe(OnWebsocketProcessMessage);
        }

        public void OnNavigatingTo(INavigationParameters parameters)
        {
        }

        /// <summary>
        /// Navigation runs on the main thread; a failure is logged and not rethrown.
        /// </summary>
        public void OnBackClicked()
        {
            Device.BeginInvokeOnMainThread(async () =>
            {
                try
                {
                    await _navigationService.GoBackAsync(null, false, false);
                }
                catch (Exception ex)
                {
                    _mitaroLogger.Error(ex.Message, ex);
                }
            });
        }
    }
}
