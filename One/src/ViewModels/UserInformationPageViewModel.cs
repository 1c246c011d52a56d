/*
 * Backs a profile page for one user. Navigation hands over a UserDto, whose picture and name are
 * shown at once. RefreshRemoteData then reloads the shared user list and the custom field
 * definitions from the server, matches the user by openId, and fills the non-empty custom fields.
 * If the shown user is the signed-in one, tapping the picture lets them take or pick a photo,
 * which is uploaded and written back into their profile dictionary; for anyone else it opens a
 * full-screen view. Chat, phone and mail taps open an existing one-to-one chat, ask the websocket
 * to create one, dial a number or compose an email.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Prism.Commands;
using Prism.Events;
using Prism.Navigation;
using Mitaro3Toolkit;
using Prism.Logging;
using Prism.Mvvm;
using Prism.Services;
using System.Collections.ObjectModel;
using Xamarin.Essentials;
using Xamarin.Forms;
using Plugin.Media;
using Newtonsoft.Json;
using System.Linq;
using Plugin.Media.Abstractions;
using Plugin.Messaging;
using Plugin.Permissions;
using Plugin.Permissions.Abstractions;

namespace One.ViewModels
{
    /// <summary>
    /// Two interfaces drive the two halves of the page's life: INavigationAware delivers the
    /// parameters that start loading, and IPageNavigationAware brackets the time the websocket
    /// subscription is held.
    /// </summary>
    public class UserInformationPageViewModel : BindableBase, INavigationAware, IPageNavigationAware
    {
        /// <summary>
        /// Navigation parameter keys. PARAM_USERINFO must carry a UserDto for anything to load.
        /// Whenever PARAM_CHAT is present, the clear-history action is shown. PARAM_SOURCE_PAGE
        /// equal to "MessagePhonePage" makes the chat tap go back instead of opening a chat.
        /// </summary>
        public const String PARAM_USERINFO = "PARAM_USERINFO";
        public const string PARAM_CHAT = "PARAM_CHAT";
        public const string PARAM_SOURCE_PAGE = "PARAM_SOURCE_PAGE";
        private INavigationService _navigationService;
        private IMitaroLogger _mitaroLogger;
        private IChatRestful _chatRestful;
        private IPageDialogService _dialogService;
        private IWebsocketManager _websocketManager;
        private ILocalDataManager _localDataManager;
        private ICurrentUserManager _currentUserManager;
        /// <summary>
        /// Shared singleton: RefreshRemoteData replaces its UserinfoDtos list, so other holders of
        /// this instance see the new list as well.
        /// </summary>
        private IUserinfoManager _userinfoManager;
        private DelegateCommand _imageTappedCommand;
        private DelegateCommand _writeMessageCommand;
        private DelegateCommand _leerenVerlaufCommand;
        /// <summary>
        /// True when the shown user's openId equals the signed-in user's; it switches ImageTapped
        /// from viewing the picture to replacing it.
        /// </summary>
        private bool _isAngemeldeterBenutzer;
        /// <summary>
        /// Set by TakePhoto or PickPhoto and read by SaveProfilePicAsync; it is kept between taps.
        /// </summary>
        private MediaFile _mediaFile;
        private List<CustomFieldDto> _customFields;
        private String _benutzerBild;
        /// <summary>
        /// Raw key/value profile returned by the server for _userinfoDto.UserId. FillCustom reads
        /// it, and SaveProfilePicAsync edits it and sends it back whole.
        /// </summary>
        private Dictionary<String, Object> _userinfoDict;
        private ObservableCollection<CustomUserinfoDto> _customUserinfoDtos;
        private bool _isBusy;
        private String _title;
        private UserDto _userDto;
        /// <summary>
        /// The UserinfoManager entry whose OpenId matches _userDto.openId; when no entry matches it
        /// is null and the page shows its no-data state.
        /// </summary>
        private UserinfoDto _userinfoDto;
        private IEventAggregator _eventAggregator;
        private ChatDto _selectedChat;
        private bool _isVisibleVerlaufLeeren;
        private bool _isNavigatedFromMessagePhonePage;
        private bool _isNoDataAvailable;
        public DelegateCommand _onBackClickedCommand;
        /// <summary>
        /// Local chat list, filled by OnChatTapped or by NavigateToChat(true);
        /// NavigateToChat(false) searches it as it was last loaded.
        /// </summary>
        private List<ChatDto> _chats;
        private bool _areContactIconsVisible;

        public String Title
        {
            get => _title;
            set
            {
                // Every setter in this class returns early on an equal value, so a binding gets no
                // change notification when the same value is assigned again.
                if (string.Equals(_title, value, StringComparison.Ordinal))
                    return;
                SetProperty(ref _title, value);
            }
        }

        
        public ObservableCollection<CustomUserinfoDto> CustomUserinfoDtos
        {
            get { return _customUserinfoDtos; }
            set
            {
                // Collections are compared by reference here, so assigning a newly built
                // collection always notifies the binding.
                if (Equals(CustomUserinfoDtos, value))
                    return;
                SetProperty(ref _customUserinfoDtos, value);
            }
        }


        public bool IsAngemeldeterBenutzer
        {
            set
            {
                if (_isAngemeldeterBenutzer == value)
                    return;
                SetProperty(ref _isAngemeldeterBenutzer, value);
            }
            get => _isAngemeldeterBenutzer;
        }

        public bool AreContactIconsVisible
        {
            set
            {
                if (_areContactIconsVisible == value)
                    return;
                SetProperty(ref _areContactIconsVisible, value);
            }
            get => _areContactIconsVisible;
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

        public bool IsVisibleVerlaufLeeren
        {
            set
            {
                if (_isVisibleVerlaufLeeren == value)
                    return;
                SetProperty(ref _isVisibleVerlaufLeeren, value);
            }
            get => _isVisibleVerlaufLeeren;
        }

        public bool IsNoDataAvailable
        {
            set
            {
                if (_isNoDataAvailable == value)
                    return;
                SetProperty(ref _isNoDataAvailable, value);
            }
            get => _isNoDataAvailable;
        }
        public DelegateCommand ImageTappedCommand
        {
            get => _imageTappedCommand;
            set
            {
                if (Equals(_imageTappedCommand, value))
                    return;
                SetProperty(ref _imageTappedCommand, value);
            }
        }

        public DelegateCommand LeerenVerlaufCommand
        {
            get => _leerenVerlaufCommand;
            set
            {
                if (Equals(_leerenVerlaufCommand, value))
                    return;
                SetProperty(ref _leerenVerlaufCommand, value);
            }
        }

        public List<CustomFieldDto> CustomFields
        {
            get => _customFields;
            set
            {
                if (Equals(CustomFields, value))
                    return;
                SetProperty(ref _customFields, value);
            }
        }

        public String BenutzerBild
        {
            get => _benutzerBild;
            set
            {
                if (string.Equals(_benutzerBild, value, StringComparison.Ordinal))
                    return;
                SetProperty(ref _benutzerBild, value);
            }
        }

        public DelegateCommand WriteMessageCommand
        {
            get => _writeMessageCommand;
            set
            {
                if (Equals(_writeMessageCommand, value))
                    return;
                SetProperty(ref _writeMessageCommand, value);
            }
        }

        public DelegateCommand OnBackClickedCommand
        {
            get => _onBackClickedCommand;
            set
            {
                if (Equals(_onBackClickedCommand, value))
                    return;
                SetProperty(ref _onBackClickedCommand, value);
            }
        }

        /// <summary>
        /// Services come in through injection, but the local chat store is built here, and the
        /// current-user and user-info managers are taken from their singletons.
        /// </summary>
        public UserInformationPageViewModel(ILoggerFacade mitaroLogger, INavigationService navigationService,
            IChatRestful chatRestful, IPageDialogService dialogService, IWebsocketManager websocketManager,
            IEventAggregator eventAggregator)
        {
            _navigationService = navigationService;
            // Assumes the injected logger is an MitaroLogger; any other ILoggerFacade makes this cast
            // throw, and the page model cannot be built.
            _mitaroLogger = ((MitaroLogger) mitaroLogger).getLogger();
            _chatRestful = chatRestful;
            _dialogService = dialogService;
            _websocketManager = websocketManager;
            _localDataManager = new SqliteLocalDataManager(_mitaroLogger);
            _eventAggregator = eventAggregator;
            _currentUserManager = CurrentUserManager.Instance;
            _userinfoManager = UserinfoManager.Instance;
            OnBackClickedCommand = new DelegateCommand(OnBackClicked);
            ImageTappedCommand = new DelegateCommand(ImageTapped);
            WriteMessageCommand = new DelegateCommand(WriteMessage);
            LeerenVerlaufCommand = new DelegateCommand(LeerenVerlauf);
            // Contact icons start visible; OnNavigatedTo hides them only when the page shows the
            // signed-in user.
            AreContactIconsVisible = true;
        }

        /// <summary>
        /// OnAppearing passes this method to Subscribe and OnDisappearing passes it to Unsubscribe,
        /// so socket events reach the page only while it is visible.
        /// </summary>
        private void OnWebsocketProcessMessage(AntwortDto antwortDto)
        {
            OnWebsocketProcessMessageImpl(antwortDto);
        }

        /// <summary>
        /// Handles only CHAT_CREATE events and ignores every other socket event. The payload is
        /// parsed into a ChatDto and sent to MessagingCenter subscribers under "ChatCreated". This
        /// is where a chat requested through WriteMessage or OnChatTapped arrives.
        /// </summary>
        public async void OnWebsocketProcessMessageImpl(AntwortDto antwortDto)
        {
            if (antwortDto.socketevent == SocketEventsEnm.CHAT_CREATE.Name)
            {
                MessagingCenter.Send<UserInformationPageViewModel, ChatDto>(this, "ChatCreated", await JsonParser.ParseChatDtoAsync(antwortDto.data.ToString()));
                IsBusy = false;
            }
        }


        /// <summary>
        /// Reloads everything from the server for _userDto. It must run after OnNavigatedTo has set
        /// _userDto, because the user is matched by _userDto.openId.
        /// </summary>
        private async Task RefreshRemoteData()
        {
            try
            {
                // Without a connection only an alert is shown; IsBusy is not touched and the
                // values taken from navigation stay on screen.
                if (CommonUtils.isInternetAvailable())
                {
                    IsBusy = true;
                    // The shared list is replaced first and RefreshUserStatus is called on it; the
                    // lookup below then runs against this fresh list.
                    _userinfoManager.UserinfoDtos = await _chatRestful.getUserinformation();
                    _userinfoManager.RefreshUserStatus();

                    CustomFields = await _chatRestful.getCustomFields();

                    _userinfoDto = _userinfoManager.UserinfoDtos.FirstOrDefault(u => u.OpenId == _userDto.openId);

                    if (_userinfoDto != null)
                    {
                        IsNoDataAvailable = false;
                        _userinfoDict = await _chatRestful.getUserinformationDict(_userinfoDto.UserId);
                        // If the server returns no dictionary, the name, picture and fields from
                        // navigation stay as they are, and IsNoDataAvailable stays false.
                        if (_userinfoDict != null)
                        {
                            // FillCustom needs both CustomFields and _userinfoDict, so it can run
                            // only after both awaits above.
                            FillCustom();
                            BenutzerBild = _userinfoDto.Image;
                            Title = _userinfoDto.formattedName;
                            // This second own-profile check, based on server data, can only switch
                            // IsAngemeldeterBenutzer on; OnNavigatedTo is where it is reset to
                            // false.
                            if (_userinfoDto.OpenId == _currentUserManager.CurrentUser.openId)
                            {
                                IsAngemeldeterBenutzer = true;
                            }
                        }
                    }
                    else
                    {
                        IsNoDataAvailable = true;
                    }

                    IsBusy = false;
                }
                else
                {
                    await _dialogService.DisplayAlertAsync(AppResources.achtung,
                        AppResources.keine_internetverbindung, "OK");
                }
            }
            catch (Exception e)
            {
                // Any failure in the calls above ends in the no-data state with the busy indicator
                // cleared.
                IsNoDataAvailable = true;
                IsBusy = false;
                _mitaroLogger.Error(e.Message, e);
            }
        }

        /// <summary>
        /// Builds one row per custom field definition. Each row takes its label from Label and its
        /// value from the dictionary entry under Name, and only rows with a non-empty value are
        /// published. For example, fields A and B with dictionary {A:"x"} give rows (A,"x") and
        /// (B,""), and only A's row is shown. The "mobile" and "phone" entries are then copied into
        /// _userDto, where OnPhoneTapped reads them.
        /// </summary>
        private void FillCustom()
        {
            if (_customFields == null) return;
            var customUserinfoDtos = new List<CustomUserinfoDto>();
            foreach (CustomFieldDto customFieldDto in _customFields)
            {
                CustomUserinfoDto userinfoDto = new CustomUserinfoDto();
                userinfoDto.FieldLabel = customFieldDto.Label;
                if (_userinfoDict.ContainsKey(customFieldDto.Name))
                {
                    // The value is cast to string, so an entry of another type throws, and the
                    // refresh ends in RefreshRemoteData's catch.
                    userinfoDto.FieldValue = (string) _userinfoDict[customFieldDto.Name];
                }
                else
                {
                    userinfoDto.FieldValue = "";
                }

                customUserinfoDtos.Add(userinfoDto);
            }

            // A fresh collection is assigned before it is filled: the binding gets one property
            // change, then each add arrives through CollectionChanged.
            CustomUserinfoDtos = new ObservableCollection<CustomUserinfoDto>();
            foreach (var customUserinfoDto in customUserinfoDtos)
            {
                if (!string.IsNullOrEmpty(customUserinfoDto.FieldValue))
                {
                    CustomUserinfoDtos.Add(customUserinfoDto);
                }
            }

            if (_userinfoDict.ContainsKey("mobile"))
            {
                // An existing key overwrites the number taken from navigation (a null entry stays
                // null); a missing key leaves that number unchanged.
                _userDto.mobile = _userinfoDict["mobile"]?.ToString();
            }

            if (_userinfoDict.ContainsKey("phone"))
            {
                _userDto.phone = _userinfoDict["phone"]?.ToString();
            }
        }

        /// <summary>
        /// For another user, the picture opens full screen. For the signed-in user, an action sheet
        /// offers camera or gallery; cancelling chooses neither branch. An upload is attempted
        /// whenever _mediaFile is set afterwards.
        /// </summary>
        private async void ImageTapped()
        {
            if (!_isAngemeldeterBenutzer)
            {
                NavigationParameters param = new NavigationParameters();
                param.Add(ImageVollbildPageViewModel.PARAM_IMAGEPATH, BenutzerBild);
                await _navigationService.NavigateAsync("ImageVollbildPage", param, false, true);
            }
            else
            {
                string source = await _dialogService.DisplayActionSheetAsync(
                    AppResources.dateiquelle, AppResources.abbrechen, null,
                    AppResources.kamera, AppResources.gallerie);

                if (source == AppResources.kamera)
                {
                    await TakePhoto();
                }
                else if (source == AppResources.gallerie)
                {
                    await PickPhoto();
                }

                // Exceptions from the upload are caught only here; they clear the busy flag and
                // are logged.
                if (_mediaFile != null)
                {
                    try
                    {
                        await SaveProfilePicAsync();
                    }
                    catch (Exception e)
                    {
                        IsBusy = false;
                        _mitaroLogger.Error(e.Message, e);
                    }
                }
            }
        }

        /// <summary>
        /// Initialize must complete before the support flags are read. The permission status is
        /// only checked, not requested: anything other than Granted shows the German permission
        /// notice and picks nothing.
        /// </summary>
        private async Task PickPhoto()
        {
            await CrossMedia.Current.Initialize();

            if (!CrossMedia.Current.IsPickPhotoSupported)
            {
                await _dialogService.DisplayAlertAsync(AppResources.achtung, AppResources.no_camera,
                    "OK");
                return;
            }

            var status = await CrossPermissions.Current.CheckPermissionStatusAsync(Permission.Photos);
            if (status == PermissionStatus.Granted)
            {
                App._skipLogin = true;
                try
                {
                    // Exceptions from the picker are logged and leave _mediaFile as it was.
                    _mediaFile = await CrossMedia.Current.PickPhotoAsync();
                }
                catch (Exception ex)
                {
                    _mitaroLogger.Error(ex.Message, ex);
                    return;
                }

                // A null result (for example a cancelled pick) keeps the previous picture on
                // screen.
                if (_mediaFile == null)
                    return;
                // The local path is shown at once as a preview, before any upload.
                BenutzerBild = _mediaFile.Path;
            }
            else
            {
                await _dialogService.DisplayAlertAsync("Berechtigung benötigt", "Um diese Funktion benutzen zu können, müssen Sie die entsprechende Berechtigung vergeben.",
                    "OK");
            }
        }

        /// <summary>
        /// Requires both a camera and take-photo support. As in PickPhoto, the permission is only
        /// checked, not requested.
        /// </summary>
        private async Task TakePhoto()
        {
            await CrossMedia.Current.Initialize();

            if (!CrossMedia.Current.IsCameraAvailable ||
                !CrossMedia.Current.IsTakePhotoSupported)
            {
                await _dialogService.DisplayAlertAsync(AppResources.achtung, AppResources.no_camera,
                    "OK");
                return;
            }

            var status = await CrossPermissions.Current.CheckPermissionStatusAsync(Permission.Camera);
            if (status == PermissionStatus.Granted)
            {
                App._skipLogin = true;
                // The photo is also saved to the album. The file name is "one", a 14-digit
                // year-to-second local timestamp and ".jpg".
                _mediaFile = await CrossMedia.Current.TakePhotoAsync(new StoreCameraMediaOptions
                {
                    SaveToAlbum = true,
                    Directory = "One",
                    Name = $"one{DateTime.Now.ToLocalTime().ToString("yyyyMMddHHmmss")}.jpg"
                });

                // A null result (for example a cancelled capture) keeps the previous picture on
                // screen.
                if (_mediaFile == null)
                    return;
                BenutzerBild = _mediaFile.Path;
            }
            else
            {
                await _dialogService.DisplayAlertAsync("Berechtigung benötigt", "Um diese Funktion benutzen zu können, müssen Sie die entsprechende Berechtigung vergeben.",
                    "OK");
            }
        }

        /// <summary>
        /// Uploads the file, writes the returned reference into the profile dictionary under
        /// "image", and sends the whole dictionary back. Nothing is uploaded until RefreshRemoteData
        /// has loaded the dictionary.
        /// </summary>
        private async Task SaveProfilePicAsync()
        {
            if (_mediaFile == null) return;
            if (!CommonUtils.isInternetAvailable())
            {
                await _dialogService.DisplayAlertAsync(AppResources.achtung,
                    AppResources.keine_internetverbindung, "OK");
                return;
            }

            // Without a loaded profile dictionary and matching user entry, this returns without an
            // alert and without setting IsBusy.
            if (_userinfoDict == null || _userinfoDto == null) return;
            IsBusy = true;
            String newImage = null;
            if (!string.IsNullOrEmpty(_mediaFile.Path))
            {
                newImage = await _chatRestful.uploadFile(_mediaFile.Path);
                if (_userinfoDict.ContainsKey("image"))
                {
                    _userinfoDict["image"] = newImage;
                }
                else
                {
                    _userinfoDict.Add("image", newImage);
                }

                // Fetches the just-uploaded image through the chat client before the profile
                // update is sent.
                await _chatRestful.downloadImage(newImage, false, 200);

                // The whole dictionary is serialized, so every other profile field is sent back
                // with the value last loaded by RefreshRemoteData.
                string json = JsonConvert.SerializeObject(_userinfoDict);
                // The response is parsed as a JSON object. Its "message" entry becomes the text of
                // the final alert, or an empty text when that entry is absent.
                var dictJObject =
                    JsonConvert.DeserializeObject<Dictionary<string, object>>(
                        await _chatRestful.updateUserinformation(json, _userinfoDto.UserId));

                String message = "";
                if (dictJObject.ContainsKey("error"))
                {
                    var error = (bool) dictJObject["error"];
                }

                if (dictJObject.ContainsKey("message"))
                {
                    message = (string) dictJObject["message"];
                }

                // The signed-in user's image is set to the local file path, not the uploaded
                // reference, and MessagingCenter subscribers are told under "UserPictureChanged".
                _currentUserManager.CurrentUser.image = _mediaFile.Path;
                MessagingCenter.Send<UserInformationPageViewModel>(this, "UserPictureChanged");
                IsBusy = false;


                await _dialogService.DisplayAlertAsync(AppResources.information, message, "OK");
            }
            else
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Only asks the websocket to create a one-to-one chat; the new chat arrives later as a
        /// CHAT_CREATE event, and only while the page is visible.
        /// </summary>
        private void WriteMessage()
        {
            _websocketManager.createEinzelchat(_userDto.openId);
        }

        /// <summary>
        /// Asks for confirmation, then, when online, requests deletion of the selected chat's
        /// messages over the websocket. Nothing local is cleared here.
        /// </summary>
        private async void LeerenVerlauf()
        {
            String ok = AppResources.verlauf_leeren;
            var isOk = await _dialogService.DisplayAlertAsync(AppResources.abfrage_verlauf_leeren_title, AppResources.abfrage_verlauf_leeren, ok, AppResources.abbrechen);

            if (isOk)
            {
                if (CommonUtils.isInternetAvailable())
                {
                    _websocketManager.deleteMessages(_selectedChat.chatId);
                }
                else
                {
                    await _dialogService.DisplayAlertAsync(AppResources.achtung,
                        AppResources.keine_internetverbindung, "OK");
                }
            }
        }

        /// <summary>
        /// Opens the first non-group chat whose participants include _userDto.openId. When nothing
        /// matches, it does nothing. With reloadChats false it searches _chats as last loaded.
        /// </summary>
        public async Task NavigateToChat(bool reloadChats)
        {
            if (reloadChats)
            {
                _chats = await _localDataManager.getAllChats();
            }
            
            var foundChatDto = _chats.FirstOrDefault(c => !c.gruppenChat && c.participants.FirstOrDefault(u => u.openId == _userDto.openId) != null);
            if (foundChatDto != null)
            {
                NavigationParameters navigationParameters = new NavigationParameters();
                navigationParameters.Add(PARAM_CHAT, foundChatDto);
                await _navigationService.NavigateAsync("MessagePhonePage", navigationParameters, false, false);
            }
        }

        /// <summary>
        /// Reached from a chat page, it simply goes back instead of pushing another chat. Otherwise
        /// it reuses a stored one-to-one chat if one exists, or requests a new one when online.
        /// </summary>
        public async void OnChatTapped()
        {
            try
            {
                if (_isNavigatedFromMessagePhonePage)
                {
                    await _navigationService.GoBackAsync();
                    return;
                }

                _chats = await _localDataManager.getAllChats();
                // This is the same test NavigateToChat uses, so the call below is sure to find a
                // chat in the list just loaded.
                if (_chats?.Count > 0 && _chats.Any(c => !c.gruppenChat && c.participants.FirstOrDefault(u => u.openId == _userDto.openId) != null))
                {
                    await NavigateToChat(false);
                    return;
                }
                if (CommonUtils.isInternetAvailable())
                {
                    _websocketManager.createEinzelchat(_userDto.openId);
                }
                else
                {
                    await _dialogService.DisplayAlertAsync(AppResources.achtung, AppResources.keine_internetverbindung, "OK");
                }
            }
            catch (Exception e)
            {
                _mitaroLogger.Error(e.Message, e);
            }
        }

        /// <summary>
        /// Numbers are checked only for null. With both numbers present, an action sheet lists the
        /// mobile first; the cancel label returns early, and an empty or null answer dials nothing.
        /// With one number, it is dialed directly.
        /// </summary>
        public async void OnPhoneTapped()
        {
            if (CrossMessaging.Current.PhoneDialer.CanMakePhoneCall)
            {
                if (_userDto.mobile != null && _userDto.phone != null)
                {
                    String number = await _dialogService.DisplayActionSheetAsync(AppResources.title_phonecall,
                        AppResources.abbrechen, null, _userDto.mobile, _userDto.phone);
                    if (number == AppResources.abbrechen)
                    {
                        return;
                    }

                    if (!string.IsNullOrEmpty(number))
                    {
                        App._skipLogin = true;
                        CrossMessaging.Current.PhoneDialer.MakePhoneCall(number, null);
                    }
                }
                else if (_userDto.mobile != null)
                {
                    App._skipLogin = true;
                    CrossMessaging.Current.PhoneDialer.MakePhoneCall(_userDto.mobile, null);
                }
                else if (_userDto.phone != null)
                {
                    App._skipLogin = true;
                    CrossMessaging.Current.PhoneDialer.MakePhoneCall(_userDto.phone, null);
                }
                else
                {
                    await _dialogService.DisplayAlertAsync(AppResources.information,
                        AppResources.no_phonenumber_available, "OK");
                }
            }
            else
            {
                await _dialogService.DisplayAlertAsync(AppResources.information,
                    AppResources.device_no_phone_support, "OK");
            }
        }

        /// <summary>
        /// The compose and alert tasks are not awaited, so this returns before they complete.
        /// </summary>
        public void OnMailTapped()
        {
            if (CrossMessaging.Current.EmailMessenger.CanSendEmail)
            {
                if (_userDto.mail != null)
                {
                    Email.ComposeAsync(new EmailMessage
                    {
                        Subject = "",
                        Body = "",
                        To = new List<string>() {_userDto.mail}
                    });
                }
                else
                {
                    _dialogService.DisplayAlertAsync(AppResources.information, AppResources.no_email_available,
                        "OK");
                }
            }
            else
            {
                _dialogService.DisplayAlertAsync(AppResources.information, AppResources.device_no_email_support,
                    "OK");
            }
        }

        public void OnNavigatedFrom(INavigationParameters parameters)
        {
        }

        /// <summary>
        /// Per-navigation state is reset first, so a reused page model does not keep the previous
        /// chat, source page or clear-history visibility.
        /// </summary>
        public async void OnNavigatedTo(INavigationParameters parameters)
        {
            try
            {
                _selectedChat = null;
                IsVisibleVerlaufLeeren = false;
                _isNavigatedFromMessagePhonePage = false;
                if (parameters != null)
                {
                    if (parameters.ContainsKey(PARAM_CHAT))
                    {
                        if (parameters[PARAM_CHAT] is ChatDto)
                        {
                            _selectedChat = parameters[PARAM_CHAT] as ChatDto;
                        }
                        // The clear-history action is shown whenever the key is present, even if
                        // its value is not a ChatDto.
                        IsVisibleVerlaufLeeren = true;
                    }

                    if (parameters.ContainsKey(PARAM_SOURCE_PAGE))
                    {
                        String navigatedFromPage = parameters[PARAM_SOURCE_PAGE] as String;
                        // Only the exact, case-sensitive text "MessagePhonePage" switches the chat
                        // tap to going back.
                        if (!String.IsNullOrEmpty(navigatedFromPage) && navigatedFromPage.Equals("MessagePhonePage"))
                        {
                            _isNavigatedFromMessagePhonePage = true;
                        }
                    }

                    if (parameters.ContainsKey(PARAM_USERINFO))
                    {
                        // A value that is not a UserDto gives null: the prefill below is skipped,
                        // but RefreshRemoteData still runs.
                        _userDto = parameters[PARAM_USERINFO] as UserDto;
                        IsAngemeldeterBenutzer = false;
                        AreContactIconsVisible = true;

                        if (_userDto != null)
                        {
                            BenutzerBild = _userDto.image;
                            Title = _userDto.formattedName;
                            // This first own-profile check uses navigation data alone; it hides
                            // the contact icons, which are pointless on one's own profile.
                            if (_userDto.openId == _currentUserManager.CurrentUser.openId)
                            {
                                IsAngemeldeterBenutzer = true;
                                AreContactIconsVisible = false;
                            }
                        }

                        // Awaited here, so errors in the prefill above are logged by this method's
                        // catch, while RefreshRemoteData handles its own.
                        await RefreshRemoteData();
                    }
                }
            }
            catch (Exception e)
            {
                _mitaroLogger.Error(e.Message, e);
            }
        }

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
        /// The back navigation is queued on the main thread and this returns at once; errors from
        /// going back are logged there.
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

    }
}
