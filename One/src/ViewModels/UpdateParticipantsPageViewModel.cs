/*
 * Lets the user choose which users take part in an existing chat and sends the new participant
 * list to the server. Navigation delivers the chat under "PARAM_CHAT", then RefreshLocalData loads
 * users from the local store, pre-selects the chat's current participants, puts an "Alle" row
 * first and copies the result into AllUsers, the unfiltered source for search. RefreshRemoteData
 * asks the server for contacts. Replies arrive as websocket messages through the event aggregator,
 * which is subscribed only between OnAppearing and OnDisappearing, and each reply triggers another
 * local refresh. UpdateParticipants gathers the selected rows from AllUsers, adds the current user
 * and asks RemoteDataManager to update the chat.
 */
using Mitaro3Toolkit;
using Prism.Commands;
using Prism.Events;
using Prism.Logging;
using Prism.Mvvm;
using Prism.Navigation;
using Prism.Services;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace One.ViewModels
{
    public class UpdateParticipantsPageViewModel : BindableBase, INavigationAware, IPageNavigationAware
    {

        /// <summary>
        /// Unfiltered list, including the "Alle" row. Users is the visible list and is replaced by
        /// filtered copies, but both hold the same UserDto instances, so an isSelected change made
        /// through one is seen through the other.
        /// </summary>
        private ObservableCollection<UserDto> _allUsers;
        private ObservableCollection<UserDto> _users;
        private ILocalDataManager _localDataManager;
        private IMitaroLogger _mitaroLogger;
        private INavigationService _navigationService;
        private readonly IWebsocketManager _websocketManager;
        private IEventAggregator _eventAggregator;
        private ChatDto _selectedChat;
        private IPageDialogService _dialogService;
        /// <summary>
        /// The chat's participant list as of the last local refresh, used only to pre-select
        /// matching users.
        /// </summary>
        private List<UserDto> _alreadySelectedUsers;
        private bool _isBusy;
        private readonly IChatRestful _chatRestful;
        private RemoteDataManager _remoteDataManager;
        private string _participants;
        private DelegateCommand _alleCommand;
        private DelegateCommand _niemandCommand;
        private DelegateCommand _updateCommand;
        private ICurrentUserManager _currentUserManager;
        private string _selectedSegmentedButtonTitle;
        private bool _isNoResults;

        /// <summary>
        /// Set by OnTextChanged whenever the filtered list comes out empty.
        /// </summary>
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

        public ObservableCollection<UserDto> AllUsers
        {
            get => _allUsers;
            set
            {
                if (object.Equals(AllUsers, value))
                    return;

                SetProperty(ref _allUsers, value);
            }
        }

        public string SelectedSegmentedButtonTitle
        {
            get => _selectedSegmentedButtonTitle;
            set
            {
                if (String.Equals(_selectedSegmentedButtonTitle, value))
                    return;

                SetProperty(ref _selectedSegmentedButtonTitle, value);
            }
        }

        public ObservableCollection<UserDto> Users
        {
            get => _users;
            set
            {
                if (object.Equals(Users, value))
                    return;

                SetProperty(ref _users, value);
            }
        }

        public ChatDto SelectedChat
        {
            get => _selectedChat;
            set
            {
                if (object.Equals(_selectedChat, value))
                    return;

                SetProperty(ref _selectedChat, value);
            }
        }

        public bool IsBusy
        {
            get => _isBusy;
            set
            {
                if (_isBusy == value)
                    return;

                SetProperty(ref _isBusy, value);
            }
        }

        public string Participants
        {
            get => _participants;
            set
            {
                if (string.Equals(_participants, value))
                    return;

                SetProperty(ref _participants, value);
            }
        }

        public DelegateCommand AlleCommand
        {
            get => _alleCommand;
            set
            {
                if (object.Equals(_alleCommand, value))
                    return;

                SetProperty(ref _alleCommand, value);
            }
        }

        public DelegateCommand NiemandCommand
        {
            get => _niemandCommand;
            set
            {
                if (object.Equals(_niemandCommand, value))
                    return;

                SetProperty(ref _niemandCommand, value);
            }
        }

        public DelegateCommand UpdateCommand
        {
            get => _updateCommand;
            set
            {
                if (object.Equals(_updateCommand, value))
                    return;

                SetProperty(ref _updateCommand, value);
            }
        }



        /// <summary>
        /// The logger is cast to MitaroLogger, so injecting any other ILoggerFacade throws
        /// InvalidCastException here. The local and remote data managers are created here rather
        /// than injected.
        /// </summary>
        public UpdateParticipantsPageViewModel(ILoggerFacade mitaroLogger, INavigationService navigationService,
                                               IWebsocketManager websocketManager, IEventAggregator eventAggregator,
                                               IPageDialogService dialogService, IChatRestful chatRestful)
        {
            _mitaroLogger = ((MitaroLogger)mitaroLogger).getLogger();
            _navigationService = navigationService;
            _websocketManager = websocketManager;
            _eventAggregator = eventAggregator;
            _dialogService = dialogService;
            _chatRestful = chatRestful;

            _currentUserManager = CurrentUserManager.Instance;
            _localDataManager = new SqliteLocalDataManager(_mitaroLogger);
            _remoteDataManager = new RemoteDataManager(_websocketManager, _eventAggregator, _mitaroLogger);

            UpdateCommand = new DelegateCommand(UpdateParticipants);
            // Both commands set isSelected on every row of the visible Users list, including the
            // "Alle" row, then recount.
            AlleCommand = new DelegateCommand(() =>
            {
                OnAlleToggled(true);
            });

            NiemandCommand = new DelegateCommand(() =>
            {
                OnAlleToggled(false);
            });


            // Organisation membership changes reload the list from the local store so added or
            // removed users show up.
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
        /// async void wrapper so the handler matches the Action the Prism event expects. Exceptions
        /// from the Impl method reach no caller.
        /// </summary>
        private async void OnWebsocketProcessMessage(AntwortDto antwortDto)
        {
            await OnWebsocketProcessMessageImpl(antwortDto);
        }

        /// <summary>
        /// Only CHAT_UPDATE and GET_USERS are handled; other socket events are ignored. IsBusy is
        /// cleared first so the spinner stops even when the payload is then rejected.
        /// </summary>
        public async Task OnWebsocketProcessMessageImpl(AntwortDto antwortDto)
        {

            if (antwortDto.socketevent == SocketEventsEnm.CHAT_UPDATE.Name)
            {
                
                IsBusy = false;

                if (antwortDto.data == null)
                {
                    return;
                }


                var updateChatDto = await JsonParser.ParseUpdateChatDtoAsync(antwortDto.data.ToString());
                if (updateChatDto == null)
                {
                    return;
                }
                else
                {
                    if (updateChatDto.error)
                    {
                        _mitaroLogger.Error(updateChatDto.message, null);
                        return;
                    }

                    if (updateChatDto.chatDto == null)
                    {
                        return;
                    }

                    // Updates for any chat other than the one being edited are dropped.
                    if (updateChatDto.chatDto.chatId != SelectedChat.chatId)
                    {
                        return;
                    }

                    // Selections in the current list are cleared before SelectedChat is replaced
                    // and the list is rebuilt from the new participants.
                    OnAlleToggled(false);

                    SelectedChat = updateChatDto.chatDto;


                    RefreshLocalData();
                }
            }
            else if (antwortDto.socketevent == SocketEventsEnm.GET_USERS.Name)
            {
                IsBusy = false;

                RefreshLocalData();
            }
        }

        /// <summary>
        /// async void, so callers continue without waiting. Pre-selection matches by openId: with
        /// participants A and B and local users A and C, only A is marked, and B is not shown at
        /// all.
        /// </summary>
        private async void RefreshLocalData()
        {
            IsBusy = true;
            

            var users = await _localDataManager.getAllUsers();

            // With no local users the method returns and the displayed list is left unchanged.
            if (users is null || users.Count == 0)
            {
                return;
            }

            if (SelectedChat is null)
            {
                await _dialogService.DisplayAlertAsync(AppResources.achtung, AppResources.no_chat_selected, "OK");
                return;
            }

            _alreadySelectedUsers = SelectedChat.participants;

            if (_alreadySelectedUsers != null)
            {
                foreach (UserDto selectedUser in _alreadySelectedUsers)
                {
                    var userToPreSelect = users.FirstOrDefault(u => u.openId == selectedUser.openId);
                    if (userToPreSelect != null)
                        userToPreSelect.isSelected = true;
                }
            }

            // Users and AllUsers are bound to the view, so they are replaced on the main thread.
            Device.BeginInvokeOnMainThread(() =>
            {
                // Users is built first and "Alle" is inserted at index 0, then AllUsers is copied
                // from Users so it contains the "Alle" row too. The count is taken last.
                Users = new ObservableCollection<UserDto>(users);

                AddAllElement();

                AllUsers = new ObservableCollection<UserDto>(Users);

                DisplayParticipants();
                IsBusy = false;

            });

        }

        /// <summary>
        /// Adds a synthetic UserDto with status "alleListElement" at the top unless one is already
        /// present. That status excludes it from the count, from search results and from the list
        /// sent to the server.
        /// </summary>
        private void AddAllElement()
        {
            if (Users != null)
            {
                var alleListElement = Users.Any(p => p.status == "alleListElement");
                if (!alleListElement)
                {
                    var user = new UserDto()
                    {
                        firstName = "Alle",
                        lastName = "",
                        status = "alleListElement",
                        name = "Alle",
                    };
                    Users.Insert(0, user);
                }
            }
        }


        /// <summary>
        /// When online, IsBusy stays true until a GET_USERS or CHAT_UPDATE websocket reply clears
        /// it.
        /// </summary>
        private async void RefreshRemoteData()
        {
            IsBusy = true;

            if (!CommonUtils.isInternetAvailable())
            {
                IsBusy = false;
                await _dialogService.DisplayAlertAsync(AppResources.achtung, AppResources.keine_internetverbindung, "OK");
                return;
            }

            _remoteDataManager.requestContacts();
        }


        public void OnListSwitchToggled()
        {
            DisplayParticipants();
        }

        /// <summary>
        /// Counts selected rows in Users, skipping the "Alle" row. For example, three selected
        /// users plus a selected "Alle" row give "3 " followed by the participant text, and zero
        /// gives an empty string. Because Users is the visible list, an active search counts only
        /// the matching rows.
        /// </summary>
        private void DisplayParticipants()
        {
            int participantCounter = 0;
            foreach (var user in Users)
            {
                if (user.status != "alleListElement" && user.isSelected)
                    participantCounter++;
            }

            if (participantCounter > 0)
            {
                Participants = participantCounter.ToString() + " " + AppResources.participant;
            }
            else
                Participants = "";
        }

        /// <summary>
        /// Empty text restores _allUsers minus the current user, keeping the "Alle" row. Any other
        /// text keeps rows whose formattedName contains it, ignoring case, and drops rows with a
        /// null formattedName, the "Alle" row and the current user: "an" matches both "Jan" and
        /// "ANNA".
        /// </summary>
        public void OnTextChanged(string newText)
        {

            if (String.IsNullOrEmpty(newText))
            {
                Users =
                    new ObservableCollection<UserDto>(
                        _allUsers.Where(u => u.openId != _currentUserManager.CurrentUser.openId).ToList());
            }
            else
            {
                Users = new ObservableCollection<UserDto>(_allUsers.Where(u => u.formattedName != null && u.status != "alleListElement" &&
                                             u.formattedName.ToLower().Contains(newText.ToLower())).Where(u => u.openId != _currentUserManager.CurrentUser.openId).ToList());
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

        public void OnUserTapped(UserDto userDto)
        {
            DisplayParticipants();
        }

        /// <summary>
        /// If any visible row is unselected, every row is selected; if all are already selected,
        /// every row is cleared. An empty list leaves FirstOrDefault null, so nothing changes.
        /// Users is replaced by a new collection holding the same items so the bound view redraws.
        /// </summary>
        public void OnAlleToggled()
        {
            var toggleToAll = true;
            var userNotSelected = Users.FirstOrDefault(u => u.isSelected == false);
            if (userNotSelected == null)
            {
                toggleToAll = false;
            }

            foreach (UserDto user in Users)
            {
                user.isSelected = toggleToAll;
            }

            Users = new ObservableCollection<UserDto>(Users);

            DisplayParticipants();
        }

        /// <summary>
        /// Sets every visible row to the given value without replacing the collection. The commands
        /// and the CHAT_UPDATE handler call this overload.
        /// </summary>
        public void OnAlleToggled(bool isToggled)
        {
            foreach (UserDto user in Users)
            {
                user.isSelected = isToggled;
            }
            DisplayParticipants();
        }

        /// <summary>
        /// Sends the update and goes back without waiting for the server's reply. GoBackAsync is
        /// not awaited.
        /// </summary>
        private async void UpdateParticipants()
        {
            if (!CommonUtils.isInternetAvailable())
            {
                await _dialogService.DisplayAlertAsync(AppResources.achtung, AppResources.keine_internetverbindung, "OK");
                return;
            }

            var participants = GetParticipants();
            // This check ignores the current user, who is always appended, so it fails when no
            // other participant is selected.
            if (participants.All(u => u.openId == _currentUserManager.CurrentUser.openId))
            {
                await _dialogService.DisplayAlertAsync(AppResources.achtung, AppResources.keine_teilnehmer, "OK");
                return;
            }
            // The current user is appended after the check, so it is part of every list that is
            // sent.
            participants.Add(_currentUserManager.CurrentUser);
            IsBusy = true;
            _remoteDataManager.updateChat(SelectedChat, participants);
            _navigationService.GoBackAsync();
        }

        private List<UserDto> GetParticipants()
        {
            // Every selected row is sent, including rows hidden by the current search, but never
            // the "Alle" row with status "alleListElement".
            var selectedUsersWithoutAll = AllUsers.Where(u => u.isSelected == true && u.status != "alleListElement").ToList();
            return selectedUsersWithoutAll;
        }



        public void OnNavigatedFrom(INavigationParameters parameters)
        {
        }

        /// <summary>
        /// The title is set before the null check, so it is set even when nothing is loaded.
        /// Neither refresh is awaited: local data shows first, and the server's GET_USERS reply
        /// triggers another local refresh.
        /// </summary>
        public void OnNavigatedTo(INavigationParameters parameters)
        {
            SelectedSegmentedButtonTitle = "Speichern";
            if (parameters is null)
            {
                return;
            }

            if (parameters.ContainsKey("PARAM_CHAT"))
            {
                SelectedChat = (ChatDto)parameters["PARAM_CHAT"];
            }

            RefreshLocalData();
            RefreshRemoteData();
        }

        /// <summary>
        /// Paired with OnDisappearing, so websocket replies are handled only while the page is
        /// visible.
        /// </summary>
        public void OnAppearing()
        {
            _eventAggregator.GetEvent<WebsocketProcessMessage>().Subscribe(OnWebsocketProcessMessage);
        }

        public void OnDisappearing()
        {
            _eventAggregator.GetEvent<WebsocketProcessMessage>().Unsubscribe(OnWebsocketProcessMessage);
        }

        public void OnNavigatingTo(INavigationParameters parameters)
        {

        }

        /// <summary>
        /// Runs on the main thread. Navigation errors are logged because the async lambda has no
        /// caller that could catch them.
        /// </summary>
        public void OnBackClicked()
        {
            Device.BeginInvokeOnMainThread(async () =>
            {
                try
                {
                    await _navigationService.GoBackAsync();
                }
                catch (Exception e)
                {
                    _mitaroLogger.Error(e.Message, e);
                }
            });
        }
    }
}
