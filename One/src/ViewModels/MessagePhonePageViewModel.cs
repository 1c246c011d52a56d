/*
 * Runs a chat page: it shows one chat's messages by merging offline messages, messages from the
 * local store and pages requested over the websocket, and it sends text and photo messages.
 * OnNavigatingTo takes the chat, prepends its offline messages through ProcessLocalMessageList and
 * requests only the missing part of the first page. Websocket answers come back through
 * OnWebsocketProcessMessageImpl, which reads the local store again and appends or updates single
 * messages. LoadMore and LoadMessages prepend older pages using the shared state remoteOffset,
 * _lastMessageTimestamp, _offlineMessagesList and _preventScrollDown. The view supplies the
 * refreshScrollDown and ScrollToPosition callbacks that move its list.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Mitaro3Toolkit;
using FFImageLoading.Forms;
using Newtonsoft.Json;
using Plugin.Media;
using Plugin.Media.Abstractions;
using Plugin.Permissions;
using Plugin.Permissions.Abstractions;
using Prism.Commands;
using Prism.Events;
using Prism.Logging;
using Prism.Mvvm;
using Prism.Navigation;
using Prism.Services;
using Xamarin.Forms;

namespace One.ViewModels
{
    public class MessagePhonePageViewModel : BindableBase, INavigationAware, IPageNavigationAware
    {
        /// <summary>
        /// Navigation key whose value is the ChatDto to open; it is also passed on to the
        /// information pages.
        /// </summary>
        public const string PARAM_CHAT = "PARAM_CHAT";
        /// <summary>
        /// Navigation key whose value is read as a bool; when true, the page navigates back as soon
        /// as it is navigated to.
        /// </summary>
        public const string PARAM_BACK = "PARAM_BACK";
        private ChatDto _selectedChat;
        private string _title;
        private IMitaroLogger _mitaroLogger;
        private INavigationService _navigationService;
        private IWebsocketManager _websocketManager;
        private IEventAggregator _eventAggregator;
        private IPlayAudio _audioPlayer;
        public DelegateCommand _sendCommand;
        public DelegateCommand _addFileCommand;
        public DelegateCommand _deleteMessagesCommand;
        public DelegateCommand _showInformationCommand;
        private RemoteDataManager _remoteDataManager;
        private ILocalDataManager _localDataManager;
        private ObservableCollection<MessageDto> _messages;
        /// <summary>
        /// Collects every offline message that OnNavigatingTo and LoadMessages have loaded; its
        /// count is added to the chat's server count when ProcessLocalMessageList decides whether
        /// more can be loaded.
        /// </summary>
        private List<MessageDto> _offlineMessagesList;
        private string _nachrichttext;
        private IChatRestful _chatRestful;
        private IPageDialogService _dialogService;
        /// <summary>
        /// Set by TakePhoto or PickPhoto and used and then cleared by AddFile within the same call.
        /// </summary>
        private MediaFile _mediaFile;
        private bool _isBusy;
        /// <summary>
        /// Supplied by the view to scroll to the newest message; the load paths call it when
        /// _preventScrollDown is false.
        /// </summary>
        public System.Action refreshScrollDown;
        /// <summary>
        /// Supplied by the view to scroll to ScrollToPositionIndex after older messages are
        /// prepended.
        /// </summary>
        public System.Action ScrollToPosition;
        /// <summary>
        /// Subtracting its Ticks from DateTime.UtcNow.Ticks gives 100-nanosecond ticks since 1970,
        /// which are used as the first paging bound; that value exceeds any millisecond timestamp
        /// such as those SendMessage creates.
        /// </summary>
        private DateTime _unixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);


        public DelegateCommand<Dictionary<string, object>> _downloadFileCommand;
        public  DelegateCommand<string> _openImageCommand;

        /// <summary>
        /// Keys of the dictionary that DownloadFileCommand receives: the server file path and an
        /// optional four-value rectangle passed on to the share action.
        /// </summary>
        public const string PARAM_FILEPATH = "PARAM_FILEPATH";
        public const string PARAM_RECT = "PARAM_RECT";

        /// <summary>
        /// Kept from the subscription to WebsocketProcessMessage made in the constructor.
        /// </summary>
        private readonly SubscriptionToken _subTokenProcess;
        private ICurrentUserManager _currentUserManager;

        /// <summary>
        /// Number of server messages already requested for this chat; reset to 0 on navigation,
        /// raised by each requested limit and by one for each incoming message of this chat.
        /// </summary>
        private long remoteOffset = 0;
        private int countLocalMessages = 0;
        /// <summary>
        /// Set by LoadMore so that prepending older messages scrolls to the joining point instead
        /// of to the newest message.
        /// </summary>
        private bool _preventScrollDown;
        public DelegateCommand _onBackClickedCommand;
        public DelegateCommand _layoutTapCommand;
        /// <summary>
        /// Page size for local, offline and remote loads; ProcessLocalMessageList puts it back to
        /// oldMessageLoadLimit whenever it has changed.
        /// </summary>
        public long MessageLoadLimit = 20;
        private readonly long oldMessageLoadLimit = 20;
        /// <summary>
        /// True until the first GET_CHAT_MESSAGES answer is handled, or until the offline path in
        /// OnNavigatingTo clears it; later answers of that event do nothing.
        /// </summary>
        private bool _firstMessageLoad = true;

        private DelegateCommand _loadMoreCommand;
        /// <summary>
        /// Timestamp of the oldest message loaded from the store or server, used as the bound for
        /// the next older page; _lastOfflineMessageTimestamp is the same for offline messages.
        /// </summary>
        private long _lastMessageTimestamp;
        private long _lastOfflineMessageTimestamp;
        private bool _canLoadMoreMessages;
        private double _loadMoreButtonHeightRequest;
        private int _scrollToPositionIndex;

        /// <summary>
        /// Index the view scrolls to when ScrollToPosition is called; set just before that call.
        /// </summary>
        public int ScrollToPositionIndex
        {
            get => _scrollToPositionIndex;
            set
            {
                if (_scrollToPositionIndex == value)
                {
                    return;
                }

                SetProperty(ref _scrollToPositionIndex, value);
            }
        }

        /// <summary>
        /// Bound as the height of the load-more button: -1 lets Xamarin.Forms size it normally, 0
        /// collapses it.
        /// </summary>
        public double LoadMoreButtonHeightRequest
        {
            get => _loadMoreButtonHeightRequest;
            set
            {
                if (_loadMoreButtonHeightRequest == value)
                {
                    return;
                }

                SetProperty(ref _loadMoreButtonHeightRequest, value);
            }
        }

        public DelegateCommand LoadMoreCommand
        {
            get => _loadMoreCommand;
            set
            {
                if (Equals(_loadMoreCommand, value))
                {
                    return;
                }

                SetProperty(ref _loadMoreCommand, value);
            }
        }

        /// <summary>
        /// Mirrors CanLoadMoreMessages; its change notice is raised by that setter, since this
        /// getter has no field of its own.
        /// </summary>
        public bool IsLoadMoreButtonVisible => CanLoadMoreMessages;

        /// <summary>
        /// Drives the load-more button: the setter also changes LoadMoreButtonHeightRequest on the
        /// main thread and notifies IsLoadMoreButtonVisible. Setting the same value returns early,
        /// so neither happens twice.
        /// </summary>
        public bool CanLoadMoreMessages
        {
            get => _canLoadMoreMessages;
            set
            {
                if (_canLoadMoreMessages == value)
                {
                    return;
                }

                SetProperty(ref _canLoadMoreMessages, value);
                if (value)
                {
                    Device.BeginInvokeOnMainThread(() => { LoadMoreButtonHeightRequest = -1; });
                }
                else
                {
                    Device.BeginInvokeOnMainThread(() => { LoadMoreButtonHeightRequest = 0; });
                }


                RaisePropertyChanged(nameof(IsLoadMoreButtonVisible));
            }
        }

        /// <summary>
        /// Computed from SelectedChat; the SelectedChat setter raises its change notice.
        /// </summary>
        public bool IsChatSelected
        {
            get { return SelectedChat != null; }
        }

        public DelegateCommand<Dictionary<string, object>> DownloadFileCommand
        {
            get => _downloadFileCommand;
            set
            {
                if (Equals(DownloadFileCommand, value))
                {
                    return;
                }

                SetProperty(ref _downloadFileCommand, value);
            }
        }


        public DelegateCommand<string> OpenImageCommand
        {
            get => _openImageCommand;
            set
            {
                if (Equals(OpenImageCommand, value))
                {
                    return;
                }

                SetProperty(ref _openImageCommand, value);
            }
        }

        public bool IsBusy
        {
            get => _isBusy;
            set
            {
                if (_isBusy == value)
                {
                    return;
                }

                SetProperty(ref _isBusy, value);
            }
        }

        /// <summary>
        /// Besides its own notice, the setter raises notices for the three properties computed from
        /// the chat, because bindings cannot see them change otherwise.
        /// </summary>
        public ChatDto SelectedChat
        {
            get => _selectedChat;
            set
            {
                if (Equals(_selectedChat, value))
                {
                    return;
                }

                SetProperty(ref _selectedChat, value);
                RaisePropertyChanged(nameof(IsChatSelected));
                RaisePropertyChanged(nameof(IsEreigniszeitpunktVorhanden));
                RaisePropertyChanged(nameof(OutputEreigniszeitpunkt));
            }
        }

        public ObservableCollection<MessageDto> Messages
        {
            get => _messages;
            set
            {
                if (Equals(Messages, value))
                {
                    return;
                }

                SetProperty(ref _messages, value);
            }
        }

        public string Nachrichttext
        {
            get => _nachrichttext;
            set
            {
                if (string.Equals(_nachrichttext, value, StringComparison.Ordinal))
                {
                    return;
                }

                SetProperty(ref _nachrichttext, value);
            }
        }

        public DelegateCommand SendCommand
        {
            get => _sendCommand;
            set
            {
                if (Equals(_sendCommand, value))
                {
                    return;
                }

                SetProperty(ref _sendCommand, value);
            }
        }

        public DelegateCommand AddFileCommand
        {
            get => _addFileCommand;
            set
            {
                if (Equals(_addFileCommand, value))
                {
                    return;
                }

                SetProperty(ref _addFileCommand, value);
            }
        }

        public DelegateCommand DeleteMessagesCommand
        {
            get => _deleteMessagesCommand;
            set
            {
                if (Equals(_deleteMessagesCommand, value))
                {
                    return;
                }

                SetProperty(ref _deleteMessagesCommand, value);
            }
        }

        public DelegateCommand ShowInformationCommand
        {
            get => _showInformationCommand;
            set
            {
                if (Equals(_showInformationCommand, value))
                {
                    return;
                }

                SetProperty(ref _showInformationCommand, value);
            }
        }

        public string Title
        {
            get => _title;
            set
            {
                if (string.Equals(_title, value, StringComparison.Ordinal))
                {
                    return;
                }

                SetProperty(ref _title, value);
            }
        }

        /// <summary>
        /// Joins the ereigniszeitpunkt resource label and the chat's formatted value as "label:
        /// value"; returns an empty string when no chat is selected.
        /// </summary>
        public string OutputEreigniszeitpunkt
        {
            get
            {
                if (SelectedChat != null)
                {
                    return string.Format("{0}: {1}", AppResources.ereigniszeitpunkt, SelectedChat.formattedEreigniszeitpunkt);
                }

                return "";
            }
        }

        /// <summary>
        /// True only when a chat is selected and its formattedEreigniszeitpunkt differs from the
        /// empty string; a null value counts as present.
        /// </summary>
        public bool IsEreigniszeitpunktVorhanden
        {
            get
            {
                return SelectedChat != null ? (SelectedChat.formattedEreigniszeitpunkt != string.Empty) : false;
            }
        }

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

        /// <summary>
        /// Gives out the logger that the constructor took from the injected logger facade.
        /// </summary>
        public IMitaroLogger GetLogger()
        {
            return _mitaroLogger;
        }

        public DelegateCommand LayoutTapCommand
        {
            get => _layoutTapCommand;
            set
            {
                if (Equals(_layoutTapCommand, value))
                {
                    return;
                }

                SetProperty(ref _layoutTapCommand, value);
            }
        }

        /// <summary>
        /// Wires each command to its handler, builds the remote and SQLite data managers around the
        /// injected services, and subscribes to websocket events and to the UserPictureChanged
        /// message. The audio player is stored after the commands are built, but no command can run
        /// before the constructor returns.
        /// </summary>
        public MessagePhonePageViewModel(ILoggerFacade mitaroLogger, INavigationService navigationService,
            IWebsocketManager websocketManager, IEventAggregator eventAggregator, IChatRestful chatRestful, IPageDialogService dialogService, IPlayAudio audioPlayer)
        {
            _offlineMessagesList = new List<MessageDto>();
            // The injected logger must be an MitaroLogger, or this cast throws.
            _mitaroLogger = ((MitaroLogger)mitaroLogger).getLogger();
            _navigationService = navigationService;
            _websocketManager = websocketManager;
            _eventAggregator = eventAggregator;
            _chatRestful = chatRestful;
            _dialogService = dialogService;
            _currentUserManager = CurrentUserManager.Instance;

            SendCommand = new DelegateCommand(SendMessage);
            AddFileCommand = new DelegateCommand(AddFile);
            DeleteMessagesCommand = new DelegateCommand(DeleteMessages);
            ShowInformationCommand = new DelegateCommand(ShowInformation);
            DownloadFileCommand = new DelegateCommand<Dictionary<string, object>>(DownloadFile);
            OpenImageCommand = new DelegateCommand<string>(OpenImage);
            OnBackClickedCommand = new DelegateCommand(OnBackClicked);
            LayoutTapCommand = new DelegateCommand(OnLayoutClicked);
            LoadMoreCommand = new DelegateCommand(LoadMore);
            _remoteDataManager = new RemoteDataManager(_websocketManager, _eventAggregator, _mitaroLogger);
            _localDataManager = new SqliteLocalDataManager(_mitaroLogger);
            _audioPlayer = audioPlayer;
            // The handler runs for every websocket event published; OnWebsocketProcessMessageImpl
            // filters by event name and by chat id.
            _subTokenProcess = _eventAggregator.GetEvent<WebsocketProcessMessage>().Subscribe(OnWebsocketProcessMessage);

            // When UserInformationPageViewModel reports a new picture, the current user's
            // participant entry in the open chat gets the new image, so later bindings show it.
            MessagingCenter.Subscribe<UserInformationPageViewModel>(
                this, "UserPictureChanged", sender =>
                {
                    var user = SelectedChat.participants.FirstOrDefault(u =>
                        u.openId == CurrentUserManager.Instance.CurrentUser.openId);
                    if (user != null)
                        user.image = CurrentUserManager.Instance.CurrentUser.image;
                });
        }

        /// <summary>
        /// async void adapter, because the event subscription takes a delegate without a result;
        /// code that needs to await the handling can call OnWebsocketProcessMessageImpl directly.
        /// </summary>
        public async void OnWebsocketProcessMessage(AntwortDto antwortDto)
        {
            await OnWebsocketProcessMessageImpl(antwortDto);
        }

        /// <summary>
        /// Chooses a branch by comparing socketevent with each event's Name; only the MESSAGE_IN
        /// branch catches and logs its own exceptions. Events for other chats are ignored in the
        /// branches that carry a chat id.
        /// </summary>
        public async Task OnWebsocketProcessMessageImpl(AntwortDto antwortDto)
        {
            // Incoming message: either the server's copy of a message this page sent, matched by
            // tmpId, or a new message that is formatted and appended.
            if (antwortDto.socketevent == SocketEventsEnm.MESSAGE_IN.Name)
            {
                try
                {
                    var messageDto = await JsonParser.ParseMessageDtoAsync(antwortDto.data.ToString());

                    // Busy ist von PictureTransferedImageView wegen Bildladen
                    IsBusy = false;

                    // Nachricht ist von diesem Chat
                    if (_selectedChat != null && _selectedChat.chatId == messageDto.chatId)
                    {
                        // Each incoming message of this chat adds one entry at the newest end of
                        // its server list, so the paging offset moves by one to keep the next older
                        // page from repeating a message.
                        remoteOffset += 1;

                        // temporäre Kopie übernehmen
                        if (!string.IsNullOrEmpty(messageDto.tmpId) && Messages.Any(m => m.tmpId == messageDto.tmpId))
                        {
                            // The status change happens on the main thread because Messages is
                            // bound to the view; raising a change notice for Messages makes
                            // bindings read the collection again after the in-place update.
                            Device.BeginInvokeOnMainThread(() =>
                            {
                                var existingMessage = Messages.FirstOrDefault(m => m.tmpId == messageDto.tmpId);
                                existingMessage.status = messageDto.status;
                                RaisePropertyChanged("Messages");
                            });
                            // Once the server has confirmed the message, its offline copy keyed by
                            // tmpId is removed, so it is not counted or loaded as offline again.
                            await _localDataManager.DeleteOfflineMessageByTmpId(messageDto.tmpId);
                        }
                        else // neue Nachricht an andere Leute
                        {
                            // SetFormattedDetail compares with the last message in Messages, so it
                            // must run before RefreshLocalData appends this message.
                            SetFormattedDetail(messageDto);
                            RefreshLocalData(messageDto);
                        }

                        // The chat is open, so the new message is reported as read right away.
                        _websocketManager.ReadMessage(_selectedChat.chatId);
                    }
                }
                catch (Exception e)
                {
                    _mitaroLogger.Error(e.Message, e);
                }
            }
            else if (antwortDto.socketevent == SocketEventsEnm.CHAT_MESSAGES_DEL.Name)
            {
                // After the server deletes the chat's messages, the list is rebuilt from Messages
                // plus the newest stored message.
                IsBusy = false;
                RefreshLocalData();
            }
            else if (antwortDto.socketevent == SocketEventsEnm.GET_CHAT_MESSAGES.Name)
            {
                // Ignore the first response but refresh remote data after some time
                if (_firstMessageLoad)
                {
                    // First answer: after 200 ms both paging bounds are set to the current ticks,
                    // the stored page is read from that bound, and then the next server page is
                    // requested at remoteOffset with the full page size.
                    await Task.Delay(200);
                    _firstMessageLoad = false;
                    IsBusy = false;
                    _lastMessageTimestamp = DateTime.UtcNow.Ticks - _unixEpoch.Ticks;
                    _lastOfflineMessageTimestamp = DateTime.UtcNow.Ticks - _unixEpoch.Ticks;
                    await RefreshLocalDataTimeStamp(_lastMessageTimestamp, MessageLoadLimit);
                    RefreshRemoteData(remoteOffset, MessageLoadLimit);
                }
            }
            else if (antwortDto.socketevent == SocketEventsEnm.GET_CHAT_MESSAGES_PERIOD.Name)
            {
                // A period answer only triggers a read of the store from _lastMessageTimestamp,
                // prepending up to one page.
                IsBusy = false;
                await RefreshLocalDataTimeStamp(_lastMessageTimestamp, MessageLoadLimit);
            }
            else if (antwortDto.socketevent == SocketEventsEnm.CHAT_MESSAGES_UPDATE.Name)
            {
                IsBusy = false;
            }
            else if (antwortDto.socketevent == SocketEventsEnm.GET_CHAT.Name)
            {
                // A chat answer for the open chat replaces SelectedChat with the stored copy,
                // which refreshes the title-related bindings.
                if (antwortDto != null && antwortDto.data != null)
                {
                    var chatDto = await JsonParser.ParseChatDtoAsync(antwortDto.data.ToString());
                    if (_selectedChat != null && _selectedChat.chatId == chatDto.chatId)
                    {
                        await RefreshLocalChatDto(chatDto.chatId);
                    }
                }
            }
            else if (antwortDto.socketevent == SocketEventsEnm.CHAT_UPDATE.Name)
            {
                // If the updated chat no longer lists the current user, the page goes back on the
                // main thread and then shows the kicked alert; errors in the update are skipped.
                UpdateChatDto updateChatDto = await JsonParser.ParseUpdateChatDtoAsync(antwortDto.data.ToString());
                if (updateChatDto != null && !updateChatDto.error)
                {
                    if (_selectedChat != null && _selectedChat.chatId == updateChatDto.chatDto?.chatId)
                    {
                        // Chatdaten aus DB neu laden
                        await RefreshLocalChatDto(updateChatDto.chatDto.chatId);

                        // Prüfen, ob eigener Nutzer aus Chat entfernt worden ist
                        if (!updateChatDto.chatDto.participants.Any(p => p.openId == _currentUserManager.CurrentUser.openId))
                        {
                            // GoBackAsync is awaited before the alert so that the alert appears
                            // over the previous page.
                            Device.BeginInvokeOnMainThread(async () =>
                            {
                                // Zurück navigieren und benachrichtigen
                                await _navigationService.GoBackAsync(null, false, false);
                                await _dialogService.DisplayAlertAsync(AppResources.kicked_title, AppResources.kicked_message, "OK");
                            });
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Replaces SelectedChat with the stored chat of that id, which raises the notices for the
        /// computed chat properties.
        /// </summary>
        private async Task RefreshLocalChatDto(Int64 chatId)
        {
            SelectedChat = await _localDataManager.getChatById(chatId);
        }
        
        /// <summary>
        /// Refreshes the messages in the current chat with all messages
        /// in local DB, including new received message from the network.
        /// Used for new received messages and deleted messages but not for loading new messages.
        /// </summary>
        /// <param name="messageDto">New message from network, leave out when deleting</param>
        public async void RefreshLocalData(MessageDto messageDto = null)
        {
            // The count before the update lets the scroll index below be based on how many
            // messages were added.
            var _oldCount = Messages.Count;
            
            if (_selectedChat == null)
            {
                return;
            }
            
            // The store pages newest first, as the server does, so the query below reads the newest
            // stored message at offset 0.
            countLocalMessages = await _localDataManager.GetCountMessagesForChat(SelectedChat.chatId);
            // A copy is edited and then wrapped in a new collection, so the bound list is replaced
            // in one step instead of changed item by item.
            List<MessageDto> oldMessagesList = Messages.ToList();


            if (messageDto != null)
            {
                // Add new message to existing List, no DB invoke required
                oldMessagesList.Add(messageDto);
                // A message from the network is appended as it is, without a store query.
                Messages = new ObservableCollection<MessageDto>(oldMessagesList);
            }
            else
            {
                // New message from DB
                var newMessagesList = await _localDataManager.GetMessagesForChat(_selectedChat.chatId,
                    0, 1);
                // With offset 0 and limit 1, at most one message is read and appended at the
                // newest end.
                oldMessagesList.AddRange(newMessagesList);
            }
            
            Messages = new ObservableCollection<MessageDto>(oldMessagesList);

            IsBusy = false;

            // After a load-more, the view keeps the joining point in sight. Example with
            // MessageLoadLimit 20: one added message gives countDifference 1 and index 19; 25
            // added messages hit the else branch and also give index 19.
            if (_preventScrollDown)
            {
                try
                {
                    var countDifference = Messages.Count - _oldCount;
                    if (countDifference < MessageLoadLimit)
                    {
                        ScrollToPositionIndex = (int)MessageLoadLimit - countDifference;
                    }
                    else
                    {
                        ScrollToPositionIndex = (int)MessageLoadLimit - 1;
                    }
                    ScrollToPosition();
                    // The flag is cleared after this single use, so later refreshes scroll to the
                    // newest message again.
                    _preventScrollDown = false;
                }
                catch (Exception e)
                {
                    _mitaroLogger.Error(e.Message, e);
                    _preventScrollDown = false;
                }
            }
            else
            {
                try
                {
                    // Without a load-more pending, the list scrolls to the newest message; an
                    // exception from the view callback is logged and otherwise ignored.
                    refreshScrollDown();

                }
                catch (Exception e)
                {
                    _mitaroLogger.Error(e.Message, e);
                }
            }
        }

        /// <summary>
        /// Use when loading more messages, inserts locally read messages at the beginning
        /// of the list
        /// </summary>
        /// <param name="localMessageList">DB loaded messages</param>
        /// <param name="isOnlineMessages">Is from a network call</param>
        /// <param name="resetScrollDown">Should reset the scrollDown setting</param>
        private void ProcessLocalMessageList(List<MessageDto> localMessageList, bool isOnlineMessages, bool resetScrollDown)
        {
            // The old count is taken before prepending, so the difference below is the number of
            // messages prepended.
            var oldCount = Messages.Count;

            if (MessageLoadLimit != oldMessageLoadLimit)
            {
                MessageLoadLimit = oldMessageLoadLimit;
            }

            // Insert messages at beginning of list from DB
            List<MessageDto> defaultMessagesList = Messages.ToList();
            // The new page comes first, then the existing messages, so older messages end up at
            // the top.
            List<MessageDto> newMessageList = new List<MessageDto>(localMessageList);
            newMessageList.AddRange(defaultMessagesList);

            Messages = new ObservableCollection<MessageDto>(newMessageList);

            // After prepending, the first message is the oldest one loaded; its timestamp becomes
            // the next paging bound, for online or for offline loads depending on
            // isOnlineMessages.
            var firstMessage = Messages.FirstOrDefault();

            if (firstMessage != null)
            {
                if (isOnlineMessages)
                {
                    _lastMessageTimestamp = firstMessage.timestamp;
                }
                else
                {
                    _lastOfflineMessageTimestamp = firstMessage.timestamp;
                }
            }
            
            // Decide whether the "Load more button should be shown or not"
            if (Messages.Count < SelectedChat.countMessages + _offlineMessagesList.Count && Messages.Count >= MessageLoadLimit)
            {
                // The button shows only when fewer messages are loaded than the server and offline
                // counts together, and at least one full page is loaded. Example: countMessages 50
                // and 2 offline messages with 20 loaded gives 20 < 52 and 20 >= 20, so it shows;
                // with 10 loaded it stays hidden.
                Device.BeginInvokeOnMainThread(() =>
                {
                    CanLoadMoreMessages = true;
                });
            }
            else
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    CanLoadMoreMessages = false;
                });
            }
            
            // The index points at the last prepended message, just above the previously first one.
            // Example: 5 prepended gives index 4; 20 or more gives MessageLoadLimit - 1, which is
            // 19.
            if (_preventScrollDown)
            {
                try
                {
                    var countDifference = Messages.Count - oldCount;
                    if (countDifference < MessageLoadLimit)
                    {
                        ScrollToPositionIndex = countDifference - 1;
                    }
                    else
                    {
                        ScrollToPositionIndex = (int)MessageLoadLimit - 1;
                    }
                    
                    ScrollToPosition();
                    // LoadMessages passes false so the flag survives its offline step and still
                    // applies to the following stored-message step.
                    if (resetScrollDown)
                    {
                        _preventScrollDown = false;
                    }
                }
                catch (Exception e)
                {
                    _mitaroLogger.Error(e.Message, e);
                    if (resetScrollDown)
                    {
                        _preventScrollDown = false;
                    }
                }
            }
            else
            {
                try
                {
                    refreshScrollDown?.Invoke();
                }
                catch (Exception e)
                {
                    _mitaroLogger.Error(e.Message, e);
                }
            }

            // Busy is cleared on the main thread after the list and scroll position are set.
            Device.BeginInvokeOnMainThread(() =>
            {
                IsBusy = false;
            });
        }

        /// <summary>
        /// Reads up to limit stored messages of the open chat for lastTimeStamp and prepends them
        /// as online messages, which moves _lastMessageTimestamp and clears _preventScrollDown.
        /// Nothing happens when no chat is selected.
        /// </summary>
        public async Task RefreshLocalDataTimeStamp(long lastTimeStamp, long limit)
        {
            if (_selectedChat == null)
            {
                return;
            }
            
            var localMessageList = await _localDataManager.GetMessagesForChatTimeStamp(_selectedChat.chatId, lastTimeStamp, limit);
            ProcessLocalMessageList(localMessageList, true, true);
        }

        /// <summary>
        /// Load Messages via websocket nothing to do with local DB here
        /// </summary>
        public async void RefreshRemoteData()
        {
            // Requests the chat's messages without offset or limit; the results come back as
            // websocket events. Without internet an alert is shown; without a chat-server
            // connection the method returns silently.
            try
            {
                if (!CommonUtils.isInternetAvailable())
                {
                    await _dialogService.DisplayAlertAsync(AppResources.achtung, AppResources.keine_internetverbindung, "OK");
                    return;
                }
                // keine Chatserver-Verbindung
                if (!_websocketManager.IsConnected())
                {
                    return;
                }

                _remoteDataManager.requestMessagesForChat(_selectedChat.chatId);
                SetReadConfirmation();
            }
            catch (Exception e)
            {
                _mitaroLogger.Error(e.Message, e);
            }
        }

        /// <summary>
        /// Requests one page at offset and raises IsBusy, which the matching websocket answer
        /// clears. Without internet or connection it shows the connection message instead and does
        /// not move remoteOffset.
        /// </summary>
        public void RefreshRemoteData(long offset, long limit)
        {
            try
            {
                if (CommonUtils.isInternetAvailable() && _websocketManager.IsConnected())
                {
                    IsBusy = true;
                    _remoteDataManager.requestMessagesForChat(_selectedChat.chatId, offset, limit);
                    // The offset grows by the requested limit, which is smaller than
                    // MessageLoadLimit when offline messages fill part of the first page.
                    remoteOffset += limit;
                    SetReadConfirmation();
                }
                else
                {
                    ShowConnectionErrorMessage();
                }
            }
            catch (Exception e)
            {
                _mitaroLogger.Error(e.Message, e);
            }
        }

        /// <summary>
        /// Prepare first the message UI, then save them to DB. Next attempt to send them via WebSocket.
        /// After sending via Websockets a acknowledgement is received by the websocket and saving it 
        /// again to refresh the UI
        /// </summary>
        private async void SendMessage()
        {
            // Blank or whitespace-only text sends nothing.
            if (string.IsNullOrWhiteSpace(Nachrichttext))
            {
                return;
            }

            // The GUID tmpId is what the server echoes back, letting OnWebsocketProcessMessageImpl
            // match and update this copy instead of appending a second one.
            MessageDto message = new MessageDto
            {
                tmpId = Guid.NewGuid().ToString(),
                chatId = SelectedChat.chatId,
                message = Nachrichttext,
                timestamp = CommonUtils.MillisecondsFromDateTime(DateTime.Now.ToLocalTime()),
                type = TypeEnm.TEXT.Name,
                submitter = CurrentUserManager.Instance.CurrentUser,
                status = MessageStatusEnm.PROGRESS.Name // Progress
            };

            // The message shows at once with PROGRESS status, before it is stored or sent.
            Device.BeginInvokeOnMainThread(() =>
            {
                Messages.Add(message);
            });
            
            // The offline copy is stored first, so the message survives when no connection is
            // available; it is deleted when the server confirms it.
            await _localDataManager.SaveOfflineMessageDto(message);
            SelectedChat.lastMessage = message.message;
            await _localDataManager.saveChatDto(SelectedChat);

            // Other pages learn through ChatUpdated that lastMessage of this chat changed.
            MessagingCenter.Send<MessagePhonePageViewModel>(this, "ChatUpdated");
            refreshScrollDown();

            // Without internet nothing is sent; the message then stays as an offline message in
            // the store and the list.
            if (CommonUtils.isInternetAvailable())
            {
                long now = CommonUtils.MillisecondsFromDateTime(DateTime.Now.ToLocalTime());
                // The text is read from the field before it is cleared below, so this order
                // matters; the timestamp sent is taken again here and can differ from
                // message.timestamp.
                _websocketManager.sendTextMessage(_selectedChat.chatId, _nachrichttext, now, message.tmpId);
            }

            // The sent sound plays whether or not the message went out.
            _audioPlayer.PlayMessageSentAudio();

            Nachrichttext = "";
        }

        /// <summary>
        /// Picks a photo from the camera or gallery and sends its path with the current text;
        /// IsBusy stays set until an incoming message of this chat clears it.
        /// </summary>
        private async void AddFile()
        {
            if (!CommonUtils.isInternetAvailable())
            {
                await _dialogService.DisplayAlertAsync(AppResources.achtung, AppResources.keine_internetverbindung, "OK");
                return;
            }

            var action = await _dialogService.DisplayActionSheetAsync(AppResources.dateiquelle, AppResources.abbrechen, null,
                AppResources.kamera, AppResources.gallerie);

            // Any result other than the two source labels, including cancel, leaves _mediaFile
            // null, so nothing is sent.
            if (action == AppResources.abbrechen)
            {
                return;
            }
            if (action == AppResources.kamera)
            {
                await TakePhoto();
            }
            else if (action == AppResources.gallerie)
            {
                await PickPhoto();
            }

            if (_mediaFile != null && !string.IsNullOrEmpty(_mediaFile.Path))
            {
                IsBusy = true;
                _websocketManager.sendFileMessage(_selectedChat.chatId, _nachrichttext, _mediaFile.Path);
            }

            // Clearing the file ensures a later call does not send the same photo again.
            _mediaFile = null;
        }

        /// <summary>
        /// Only the current Photos permission status is checked; when it is not granted, an alert
        /// is shown and _mediaFile stays unchanged.
        /// </summary>
        private async Task PickPhoto()
        {
            await CrossMedia.Current.Initialize();

            if (!CrossMedia.Current.IsPickPhotoSupported)
            {
                await _dialogService.DisplayAlertAsync(AppResources.achtung, AppResources.no_camera, "OK");
                return;
            }

            if (await CrossPermissions.Current.CheckPermissionStatusAsync(Permission.Photos) == PermissionStatus.Granted)
            {
                App._skipLogin = true;
                _mediaFile = await CrossMedia.Current.PickPhotoAsync();
            }
            else
            {
                await _dialogService.DisplayAlertAsync("Berechtigung benötigt", "Um diese Funktion benutzen zu können, müssen Sie die entsprechende Berechtigung vergeben.", "OK");
                return;
            }
        }

        /// <summary>
        /// The camera photo is saved to the album under directory One, named "one" plus the local
        /// time as yyyyMMddHHmmss plus ".jpg"; without camera permission only an alert is shown.
        /// </summary>
        private async Task TakePhoto()
        {
            await CrossMedia.Current.Initialize();

            if (!CrossMedia.Current.IsCameraAvailable || !CrossMedia.Current.IsTakePhotoSupported)
            {
                await _dialogService.DisplayAlertAsync(AppResources.achtung, AppResources.no_camera, "OK");
                return;
            }

            if (await CrossPermissions.Current.CheckPermissionStatusAsync(Permission.Camera) == PermissionStatus.Granted)
            {
                App._skipLogin = true;
                _mediaFile = await CrossMedia.Current.TakePhotoAsync(new StoreCameraMediaOptions()
                {
                    SaveToAlbum = true,
                    Directory = "One",
                    Name = "one" + DateTime.Now.ToLocalTime().ToString("yyyyMMddHHmmss") + ".jpg"
                });
            }
            else
            {
                await _dialogService.DisplayAlertAsync("Berechtigung benötigt", "Um diese Funktion benutzen zu können, müssen Sie die entsprechende Berechtigung vergeben.", "OK");
                return;
            }
        }

        /// <summary>
        /// After confirmation and an internet check, only the delete request is sent; the list is
        /// rebuilt when the CHAT_MESSAGES_DEL event arrives.
        /// </summary>
        private async void DeleteMessages()
        {
            var acceptText = AppResources.verlauf_leeren;
            if (await _dialogService.DisplayAlertAsync(
                AppResources.abfrage_verlauf_leeren_title,
                AppResources.abfrage_verlauf_leeren, acceptText, AppResources.abbrechen))
            {
                if (!CommonUtils.isInternetAvailable())
                {
                    await _dialogService.DisplayAlertAsync(AppResources.achtung, AppResources.keine_internetverbindung, "OK");
                    return;
                }

                _websocketManager.deleteMessages(_selectedChat.chatId);
            }
        }

        /// <summary>
        /// Group chats open ChatInformationPage with the chat; other chats open UserInformationPage
        /// with the first participant who is not the current user, plus the chat and this page's
        /// name.
        /// </summary>
        private async void ShowInformation()
        {
            try
            {
                if (_selectedChat == null)
                {
                    await _dialogService.DisplayAlertAsync(AppResources.achtung, AppResources.kein_chat_ausgewaehlt, "OK");
                    return;
                }

                if (_selectedChat.gruppenChat)
                {
                    NavigationParameters nav = new NavigationParameters();
                    nav.Add(PARAM_CHAT, _selectedChat);
                    await _navigationService.NavigateAsync("ChatInformationPage", nav, false, false);
                }
                else
                {
                    NavigationParameters nav = new NavigationParameters();
                    UserDto chatpartner =
                        _selectedChat.participants.FirstOrDefault(p =>
                            p.openId != _currentUserManager.CurrentUser.openId);
                    nav.Add("PARAM_USERINFO", chatpartner);
                    nav.Add(PARAM_CHAT, _selectedChat);
                    nav.Add("PARAM_SOURCE_PAGE", "MessagePhonePage");
                    await _navigationService.NavigateAsync("UserInformationPage", nav, false, false);
                }
            }
            catch (Exception e)
            {
                _mitaroLogger.Error(e.Message, e);
            }
        }

        /// <summary>
        /// Shows a local copy of a chat file, downloading it first after confirmation when it is
        /// missing. The local path is the public documents folder plus the file name of the server
        /// path. Example: "x/y/report.pdf" maps to report.pdf there.
        /// </summary>
        private async void DownloadFile(Dictionary<string, object> parameters)
        {
            if (parameters == null)
            {
                return;
            }

            if (!parameters.ContainsKey(PARAM_FILEPATH))
            {
                return;
            }

            var path = parameters[PARAM_FILEPATH] as string;

            // Default rectangle covering the unit square, used when no PARAM_RECT is given.
            var rect = new[] { 0.0, 0.0, 1.0, 1.0 };
            if (parameters.ContainsKey(PARAM_RECT))
            {
                rect = parameters[PARAM_RECT] as double[];
            }

            if (string.IsNullOrEmpty(path))
            {
                return;
            }

            var localPath = Path.Combine(CommonUtils.getPublicDocumentsPath(), Path.GetFileName(path));

            if (!CommonUtils.FileExists(localPath))
            {
                var acceptText = AppResources.herunterladen;
                if (await _dialogService.DisplayAlertAsync(
                    AppResources.abfrage_download_file_title,
                    AppResources.abfrage_download_file, acceptText, AppResources.abbrechen))
                {
                    if (!CommonUtils.isInternetAvailable())
                    {
                        await _dialogService.DisplayAlertAsync(AppResources.achtung, AppResources.keine_internetverbindung, "OK");
                        return;
                    }

                    IsBusy = true;
                    // Busy is shown only for the download itself; declining the download returns
                    // without sharing.
                    await _chatRestful.downloadFile(path);
                    IsBusy = false;
                }
                else
                {
                    return;
                }
            }

            // Reached when the file already exists or after the download finishes.
            CommonUtils.shareAction(localPath, rect);
        }

        /// <summary>
        /// Opens ImageVollbildPage with the image path as PARAM_IMAGEPATH, without animation.
        /// </summary>
        private async void OpenImage(string path)
        {
            NavigationParameters nav = new NavigationParameters();
            nav.Add("PARAM_IMAGEPATH", path);
            await _navigationService.NavigateAsync("ImageVollbildPage", nav, false, false);
        }

        #region LOAD_MORE_AREA

        /// <summary>
        /// One load-more step: offline messages from _lastMessageTimestamp are prepended, stored
        /// messages fill the rest of the page, then the next server page is requested. Example:
        /// with limit 20 and 4 offline messages, 16 stored messages are read, and the server
        /// request still uses the full 20.
        /// </summary>
        public async void LoadMessages()
        {
            if (CanLoadMoreMessages)
            {
                CanLoadMoreMessages = false;
            }

            var offlineMessagesList = await _localDataManager.GetOfflineMessagesTimeStamp(SelectedChat.chatId,
                _lastMessageTimestamp, MessageLoadLimit);

            // Offline messages are added to _offlineMessagesList before processing, so the
            // load-more check already counts them.
            _offlineMessagesList.AddRange(offlineMessagesList);
            ProcessLocalMessageList(offlineMessagesList, false, false);

            var localLoadLimit = MessageLoadLimit - offlineMessagesList.Count;

            if (localLoadLimit > 0)
            {
                Device.BeginInvokeOnMainThread(() => { IsBusy = true; });
                await RefreshLocalDataTimeStamp(_lastMessageTimestamp, localLoadLimit);
            }

            // The flag is cleared after the local steps, so the server answer that follows scrolls
            // normally.
            _preventScrollDown = false;
            
            if (CommonUtils.isInternetAvailable() && _websocketManager.IsConnected())
            {
                RefreshRemoteData(remoteOffset, MessageLoadLimit);
            }
            else
            {
                ShowConnectionErrorMessage();
            }
        }

        #endregion

        #region Events

        public void OnNavigatedFrom(INavigationParameters parameters)
        {
        }

        #endregion

        #region Methods

        /// <summary>
        /// Chooses the message shown in the bar: unknown_error by default, the chat-server text
        /// with an offline hint when the socket is down, and the missing-internet text when there
        /// is no internet. Example: with both down, the internet text wins but the offline hint
        /// stays as info.
        /// </summary>
        private void ShowConnectionErrorMessage()
        {
            var errorMessageText = AppResources.unknown_error;
            var infoMessageText = "";

            if (!_websocketManager.IsConnected())
            {
                errorMessageText = AppResources.keine_chatserver_verbindung;
                infoMessageText = AppResources.offline_messages_laden;
            }

            if (!CommonUtils.isInternetAvailable())
            {
                errorMessageText = AppResources.keine_internetverbindung;
            }

            DependencyServiceManager.DependencyService.Get<IMessageBar>().showMessage(
                errorMessageText,
                infoMessageText,
                MessageTypeEnm.INFO);
        }

        /// <summary>
        /// Sends a read notice only when the current user's participant entry shows the last
        /// message as unread; the notification of this chat is deleted through the event whenever a
        /// chat is selected.
        /// </summary>
        public void SetReadConfirmation()
        {
            if (SelectedChat != null)
            {
                if (SelectedChat.participants != null && SelectedChat.participants.Count > 0)
                {
                    UserDto curUser = SelectedChat.participants.FirstOrDefault(p =>
                        p.openId == _currentUserManager.CurrentUser.openId);
                    if (curUser != null && !curUser.isLastMessageRead)
                    {
                        _websocketManager.ReadMessage(_selectedChat.chatId);
                    }
                }

                _eventAggregator.GetEvent<DeleteChatNotificationEvent>().Publish(_selectedChat.chatId);
            }
        }

        #endregion

        #region Page state changes

        /// <summary>
        /// Each time the page appears, the open chat is marked read and its notification removed.
        /// </summary>
        public void OnAppearing()
        {
            if (SelectedChat != null)
            {
                SetReadConfirmation();
            }
        }

        public void OnDisappearing()
        {
        }

        /// <summary>
        /// Sets up the page for the chat in PARAM_CHAT: resets remoteOffset, clears the list,
        /// prepends offline messages from the current bound and then loads the missing rest. Any
        /// exception is logged.
        /// </summary>
        public async void OnNavigatingTo(INavigationParameters parameters)
        {
            try
            {
                remoteOffset = 0;

                if (parameters != null)
                {
                    if (parameters.ContainsKey(PARAM_CHAT))
                    {
                        SelectedChat = (ChatDto)parameters[PARAM_CHAT];
                        Title = SelectedChat.name;
                        Messages = new ObservableCollection<MessageDto>();
                        _lastMessageTimestamp = DateTime.UtcNow.Ticks - _unixEpoch.Ticks;
                        var localMessageList = await _localDataManager.GetOfflineMessagesTimeStamp(SelectedChat.chatId,
                            _lastMessageTimestamp, MessageLoadLimit);

                        _offlineMessagesList.AddRange(localMessageList);
                        ProcessLocalMessageList(localMessageList, false, true);
                        // Aktuelle Daten per Websocket holen, aber nur die x fehlenden
                        if (CommonUtils.isInternetAvailable() && _websocketManager.IsConnected())
                        {
                            // Only the missing part of the first page is requested. Example: 3
                            // offline messages give limit 17; 20 offline messages give 0, and no
                            // request is made.
                            var limit = MessageLoadLimit - localMessageList.Count;
                            if (limit > 0)
                            {
                                RefreshRemoteData(remoteOffset, limit);
                            }
                        }
                        else
                        {
                            // Offline path: the connection message is shown and the store is read
                            // instead, and _firstMessageLoad is cleared so a later
                            // GET_CHAT_MESSAGES answer is not treated as the first one.
                            ShowConnectionErrorMessage();
                            await RefreshLocalDataTimeStamp(_lastMessageTimestamp, MessageLoadLimit);
                            if (_firstMessageLoad)
                            {
                                _firstMessageLoad = false;
                            }
                        }
                    }

                    // Navigating back is queued on the main thread, so it runs after this setup
                    // has been scheduled.
                    if (parameters.ContainsKey(PARAM_BACK) && (bool)parameters[PARAM_BACK])
                    {
                        Device.BeginInvokeOnMainThread(async () =>
                        {
                            await _navigationService.GoBackAsync(null, false, false);
                        });
                    }
                }
            }
            catch (Exception e)
            {
                _mitaroLogger.Error(e.Message, e);
            }
        }

        /// <summary>
        /// Goes back without animation on the main thread; navigation errors are logged.
        /// </summary>
        private void OnBackClicked()
        {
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

        #endregion

        /// <summary>
        /// The null-conditional call does nothing when no keyboard helper is registered.
        /// </summary>
        private void OnLayoutClicked()
        {
            DependencyService.Get<IKeyboardHelper>()?.hideKeyboard();
        }

        /// <summary>
        /// Order matters: the button is hidden and busy shown first, and _preventScrollDown is set
        /// before LoadMessages so the prepended pages keep the scroll position. LoadMessages is
        /// async void, so this returns before loading ends.
        /// </summary>
        public void LoadMore()
        {
            CanLoadMoreMessages = false;
            IsBusy = true;
            _preventScrollDown = true;
            LoadMessages();
        }


        /// <summary>
        /// Set formatted details for messages in group chats.
        /// Sample:
        /// Samstag 12:34 - John Doe
        /// Sunday 9:34
        /// </summary>
        private void SetFormattedDetail(MessageDto messageDto)
        {
            // set formatted details for messages (group chats only)

            MessageDto lastMessage = null;

            // The new message is compared with the last one currently in Messages, the newest end.
            // The group check reads ChatManager.Instance.SelectedChatDto rather than SelectedChat.
            if (Messages?.Count > 0)
            {
                lastMessage = Messages.ElementAt(Messages.Count - 1);
            }

            if (lastMessage == null || lastMessage.enumType == TypeEnm.SYSTEM)
            {
                // Always show user image for first message or messages after system messages
                messageDto.isUserImageVisible = true;
                // Group chats show sender name and time as "name - time"; other chats show the
                // time only.
                if (ChatManager.Instance.SelectedChatDto.gruppenChat)
                {
                    messageDto.formattedDetail = string.Format("{0} - {1}", messageDto.submitter.name,
                        messageDto.formattedTimestamp);
                }
                else
                {
                    messageDto.formattedDetail = string.Format("{0}", messageDto.formattedTimestamp);
                }

                return;
            }

            // Last sender is the same as current one
            if (lastMessage.submitter.openId == messageDto.submitter.openId)
            {
                // Consecutive messages of one sender hide the picture. When both show the same
                // formattedTimestamp the detail is empty. Example: two messages at the same
                // displayed minute show the time only above the first.
                messageDto.isUserImageVisible = false;

                if (lastMessage.formattedTimestamp == messageDto.formattedTimestamp)
                {
                    messageDto.formattedDetail = string.Empty;
                    return;
                }

                messageDto.formattedDetail = string.Format("{0}", messageDto.formattedTimestamp);
                return;
            }

            // Different users for the last message
            messageDto.isUserImageVisible = true;
            // A change of sender shows the picture again, with the same group rule for the detail
            // text.
            if (ChatManager.Instance.SelectedChatDto.gruppenChat)
            {
                messageDto.formattedDetail = string.Format("{0} - {1}", messageDto.submitter.name,
                    messageDto.formattedTimestamp);
            }
            else
            {
                messageDto.formattedDetail = string.Format("{0}", messageDto.formattedTimestamp);
            }
        }

        #region Navigationparams

        public void OnNavigatedTo(INavigationParameters parameters)
        {
        }

        #endregion
    }
}
