/*
 * Backs a chat information page that shows a chat's image, its participant list and count, and the
 * linked patient. It also lets the user add or remove participants, leave or delete the chat,
 * clear its history and change its image. OnNavigatedTo takes the chat from the PARAM_CHAT
 * parameter and asks RemoteDataManager for a fresh copy. Replies arrive as websocket events from
 * the event aggregator, subscribed in OnAppearing, and OnWebsocketProcessMessageImpl routes them
 * by event name. All handlers share SelectedChat; for owners its participants list holds an extra
 * "add participants" entry at index 0, which counts and outgoing updates filter out again.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Xamarin.Forms;
using Prism.Mvvm;
using Prism.Navigation;
using Prism.Commands;
using Prism.Services;
using Mitaro3Toolkit;
using Plugin.Media;
using Plugin.Media.Abstractions;
using Plugin.Permissions;
using Plugin.Permissions.Abstractions;
using Prism.Logging;
using Prism.Events;

namespace One.ViewModels
{
	/// <summary>
	/// Implements both Prism navigation interfaces; the page-level OnAppearing and OnDisappearing
	/// decide when websocket events are received.
	/// </summary>
	public class ChatInformationPageViewModel : BindableBase, INavigationAware, IPageNavigationAware
	{
		private ChatDto _selectedChat;
		private KlientDto _patient;
		private bool _isOwner;
		private bool _isBusy;
		private bool _hideContextAction;
		private DelegateCommand _addParticipantsCommand;
		private DelegateCommand _deleteChatCommand;
		private DelegateCommand _leerenVerlaufCommand;
		/// <summary>
		/// Holds the photo last picked or taken; SaveChat reads its Path, so PickPhoto or TakePhoto
		/// must set it first.
		/// </summary>
		private MediaFile _mediaFile;

		private IMitaroLogger _mitaroLogger;
		/// <summary>
		/// Normally true. AddParticipants sets it to false, so OnDisappearing keeps the
		/// subscriptions while UpdateParticipantsPage is shown. OnAppearing then skips subscribing
		/// a second time on return and resets it to true.
		/// </summary>
		private bool _unsubscribeWebsocket = true;
		private INavigationService _navigationService;
		private IWebsocketManager _websocketManager;
		private IEventAggregator _eventAggregator;

		private IChatRestful _chatRestful;

		/// <summary>
		/// When this navigation parameter is present and true, OnNavigatedTo reloads the chat from
		/// the local store.
		/// </summary>
		public const string NAVPARAMKEY_REFRESH = "NAVPARAMKEY_REFRESH";

		private ILocalDataManager _localDataManager;
		private RemoteDataManager _remoteDataManager;
		private ICurrentUserManager _currentUserManager;

		private string _teilnehmerCount;
		private string _chatImage;
		private ObservableCollection<UserDto> _participantsList;
		private IPageDialogService _dialogService;

		/// <summary>
		/// Bound list for the page; it is always replaced with a new collection built from
		/// SelectedChat.participants, never changed item by item.
		/// </summary>
		public ObservableCollection<UserDto> ParticipantsList
		{
			get { return _participantsList; }
			set
			{
				if (object.Equals(ParticipantsList, value))
				{
					return;
				}

				SetProperty(ref _participantsList, value);
			}
		}

		public string ChatImage
		{
			get { return _chatImage; }
			set
			{
				if (string.Equals(_chatImage, value, StringComparison.Ordinal))
				{
					return;
				}
				SetProperty(ref _chatImage, value);
			}
		}

		/// <summary>
		/// Counts every entry, including the owner's add entry, unlike TeilnehmerCount. With three
		/// real participants plus that entry it gives "4 …" while TeilnehmerCount gives "3 …".
		/// Returns an empty string when there is no chat or no participants.
		/// </summary>
		public string Teilnehmer
		{
			get
			{
				if (SelectedChat != null && SelectedChat.participants != null && SelectedChat.participants.Count > 0)
				{
					return String.Format("{0} {1}", SelectedChat.participants.Count, AppResources.chat_teilnehmer);
				}
				return "";
			}
		}

		public ChatDto SelectedChat
		{
			get { return _selectedChat; }
			set
			{
				if (object.Equals(_selectedChat, value))
				{
					return;
				}
				SetProperty(ref _selectedChat, value);
				// Teilnehmer is derived from SelectedChat, so it is raised here; in-place changes
				// to the participants list do not raise it.
				RaisePropertyChanged("Teilnehmer");
			}
		}

		public KlientDto Patient
		{
			get
			{
				return _patient;
			}
			set
			{
				if (object.Equals(_patient, value))
				{
					return;
				}
				SetProperty(ref _patient, value);
			}
		}

		public string TeilnehmerCount
		{
			get { return _teilnehmerCount; }
			set
			{
				if (string.Equals(_teilnehmerCount, value, StringComparison.Ordinal))
				{
					return;
				}
				SetProperty(ref _teilnehmerCount, value);
			}
		}

		public bool IsOwner
		{
			get { return _isOwner; }
			set
			{
				if (_isOwner == value)
				{
					return;
				}

				SetProperty(ref _isOwner, value);
			}
		}

		public bool HideContextAction
		{
			get { return _hideContextAction; }
			set
			{
				if (_hideContextAction == value)
				{
					return;
				}

				SetProperty(ref _hideContextAction, value);
			}
		}

		public DelegateCommand AddParticipantsCommand
		{
			get { return _addParticipantsCommand; }
			set
			{
				if (object.Equals(_addParticipantsCommand, value))
				{
					return;
				}
				SetProperty(ref _addParticipantsCommand, value);
			}
		}

		public DelegateCommand DeleteChatCommand
		{
			get { return _deleteChatCommand; }
			set
			{
				if (object.Equals(_deleteChatCommand, value))
				{
					return;
				}

				SetProperty(ref _deleteChatCommand, value);
			}
		}

		public DelegateCommand LeerenVerlaufCommand
		{
			get { return _leerenVerlaufCommand; }
			set
			{
				if (object.Equals(_leerenVerlaufCommand, value))
				{
					return;
				}

				SetProperty(ref _leerenVerlaufCommand, value);
			}
		}

		public bool IsBusy
		{
			get { return _isBusy; }
			set
			{
				if (_isBusy == value)
				{
					return;
				}

				SetProperty(ref _isBusy, value);
			}
		}

		public ChatInformationPageViewModel(ILoggerFacade mitaroLogger, INavigationService navigationService, IWebsocketManager websocketManager, IEventAggregator eventAggregator, IChatRestful chatRestful, IPageDialogService dialogService)
		{
			// The injected ILoggerFacade must be a MitaroLogger, or this cast throws.
			_mitaroLogger = ((MitaroLogger)mitaroLogger).getLogger();
			_navigationService = navigationService;
			_websocketManager = websocketManager;

			_eventAggregator = eventAggregator;
			_chatRestful = chatRestful;
			_dialogService = dialogService;

			_localDataManager = new SqliteLocalDataManager(_mitaroLogger);

			AddParticipantsCommand = new DelegateCommand(AddParticipants);
			DeleteChatCommand = new DelegateCommand(DeleteChat);
			LeerenVerlaufCommand = new DelegateCommand(LeerenVerlauf);

			_remoteDataManager = new RemoteDataManager(_websocketManager, _eventAggregator, _mitaroLogger);
			CommonUtils.DependencyService = DependencyServiceManager.DependencyService;

			_currentUserManager = CurrentUserManager.Instance;

			// These subscriptions are not tied to OnAppearing, so a change in organisation
			// membership starts a remote chat request even while the page is hidden.
			MessagingCenter.Subscribe<Application>(this, "USER_TO_ORGANISATION_ADDED", (sender) =>
			{
				RefreshRemoteData();
			});

			MessagingCenter.Subscribe<Application>(this, "USER_REMOVED_FROM_ORGANISATION", (sender) =>
			{
				RefreshRemoteData();
			});
		}

		/// <summary>
		/// An async void wrapper lets the Task-returning handler be used as an event aggregator
		/// subscriber; the handler catches and logs its own exceptions.
		/// </summary>
		public async void OnWebsocketProcessMessage(AntwortDto antwortDto)
		{
			await OnWebsocketProcessMessageImpl(antwortDto);
		}

		public async Task OnWebsocketProcessMessageImpl(AntwortDto antwortDto)
		{
			try
			{
				// Reply to DeleteChat. On success the page goes back with PARAM_BACK set to true,
				// on the main thread; on failure the server message is logged and shown.
				if (antwortDto.socketevent == SocketEventsEnm.CHAT_USERS_DEL.Name)
				{
					IsBusy = false;
					ActionAntwortDto actionAntwort = await JsonParser.ParseActionAntwortDtoAsync(antwortDto.data.ToString());

					if (actionAntwort != null)
					{
						if (!actionAntwort.error)
						{
							NavigationParameters parameters = new NavigationParameters();
							parameters.Add("PARAM_BACK", true);
							Device.BeginInvokeOnMainThread(async () =>
							{
								await _navigationService.GoBackAsync(parameters, useModalNavigation: false, animated: false);
							});
						}
						else
						{
							_mitaroLogger.Error(actionAntwort.message, null);
							DependencyServiceManager.DependencyService.Get<IMessageBar>().showMessage("Fehler", actionAntwort.message, MessageTypeEnm.Error);
						}
					}
				}
				else if (antwortDto.socketevent == SocketEventsEnm.GET_CHAT.Name)
				{
					IsBusy = false;
					// Awaited so that GetPatientRemote reads the patientId of the chat that has
					// just been replaced.
					await ProcessGetChat(antwortDto);
					GetPatientRemote();
				}
				else if (antwortDto.socketevent == SocketEventsEnm.GET_CLIENT.Name)
				{
					IsBusy = false;
					// The client reply leads to a reload of chat and patient through the local
					// data manager.
					RefreshLocalData();
				}
				else if (antwortDto.socketevent == SocketEventsEnm.CHAT_UPDATE.Name)
				{
					// Not awaited, because ProcessChatUpdate is async void; it clears IsBusy
					// itself on the error path.
					ProcessChatUpdate(antwortDto);
				}
			}
			catch (Exception e)
			{
				_mitaroLogger.Error(e.Message, e);
			}
		}

		/// <summary>
		/// The event stream is shared across chats, so replies for any other chatId are ignored.
		/// The replaced chat goes through AddTeilnehmerElement again, which re-adds the owner's add
		/// entry if it is missing.
		/// </summary>
		private async Task ProcessGetChat(AntwortDto antwortDto)
		{
			if (antwortDto == null || antwortDto.data == null)
			{
				return;
			}

			ChatDto parsedChatDto = await JsonParser.ParseChatDtoAsync(antwortDto.data.ToString());

			if (parsedChatDto == null)
			{
				return;
			}
			else if (parsedChatDto.chatId != SelectedChat.chatId)
			{
				return;
			}
			SelectedChat = parsedChatDto;
			ChatImage = SelectedChat.image;

			TeilnehmerCount = GetFormattedTeilnehmerCount();
			AddTeilnehmerElement();
		}

		/// <summary>
		/// Handles the reply to an update sent by UpdateParticipants or SaveChat. An error shows
		/// the message and clears IsBusy; replies for other chats are dropped.
		/// </summary>
		private async void ProcessChatUpdate(AntwortDto antwortDto)
		{
			if (antwortDto == null || antwortDto.data == null)
			{
				return;
			}

			UpdateChatDto updateChatDto = await JsonParser.ParseUpdateChatDtoAsync(antwortDto.data.ToString());

			if (updateChatDto == null)
			{
				return;
			}

			if (updateChatDto.error)
			{
				Device.BeginInvokeOnMainThread(() =>
				{
					DependencyServiceManager.DependencyService.Get<IMessageBar>().showMessage(AppResources.achtung, updateChatDto.message, MessageTypeEnm.Error);
				});
				_mitaroLogger.Error(updateChatDto.message, null);
				IsBusy = false;
				return;
			}

			if (updateChatDto.chatDto == null)
			{
				return;
			}

			if (updateChatDto.chatDto.chatId != SelectedChat.chatId)
			{
				return;
			}

			// If the current user's openId is no longer among the participants, the user was
			// removed, so the page goes back without parameters.
			if (updateChatDto.chatDto.participants.Any(p => p.openId == _currentUserManager.CurrentUser.openId) == false)
			{
				Device.BeginInvokeOnMainThread(async () =>
				{
					await _navigationService.GoBackAsync(useModalNavigation: false, animated: false);
				});
			}
			else
			{
				// Takes over the updated chat, rebuilds the displayed list and shows the server's
				// info message. RefreshLocalData then reloads from the local store and clears
				// IsBusy.
				SelectedChat = updateChatDto.chatDto;
				ChatImage = SelectedChat.image;
				TeilnehmerCount = GetFormattedTeilnehmerCount();
				AddTeilnehmerElement();

				Device.BeginInvokeOnMainThread(() =>
				{
					DependencyServiceManager.DependencyService.Get<IMessageBar>().showMessage("", updateChatDto.message, MessageTypeEnm.Info);
				});

				RefreshLocalData();
			}
		}

		public async void OnWebsocketErrorMessage(Exception exception)
		{
			if (exception != null)
			{
				await _dialogService.DisplayAlertAsync(AppResources.fehler, exception.Message, "OK");
			}
		}

		/// <summary>
		/// Only sends the request; the result comes later as a GET_CHAT event, and IsBusy stays
		/// true until that handler clears it.
		/// </summary>
		public async void RefreshRemoteData()
		{
			if (SelectedChat == null)
			{
				return;
			}

			if (CommonUtils.isInternetAvailable() == false)
			{
				await _dialogService.DisplayAlertAsync(AppResources.achtung, AppResources.keine_internetverbindung, "OK");
				return;
			}

			IsBusy = true;
			_remoteDataManager.requestChat(SelectedChat.chatId);
		}

		/// <summary>
		/// Needs _selectedChat to be set, and reads the image of the chat returned by the store.
		/// GetPatientLocal is not awaited and sets IsBusy on its own, so IsBusy may turn true again
		/// after the false below.
		/// </summary>
		public async void RefreshLocalData()
		{
			IsBusy = true;
			SelectedChat = await _localDataManager.getChatById(_selectedChat.chatId);
			ChatImage = SelectedChat.image;
			TeilnehmerCount = GetFormattedTeilnehmerCount();
			AddTeilnehmerElement();

			GetPatientLocal();
			IsBusy = false;
		}

		private async void GetPatientLocal()
		{
			// A patientId of 0 is treated as no linked patient.
			if (SelectedChat.patientId == 0)
			{
				return;
			}
			IsBusy = true;
			Patient = await _localDataManager.getKlient(SelectedChat.patientId);
			IsBusy = false;
		}

		/// <summary>
		/// Sends a client request; the GET_CLIENT reply then triggers RefreshLocalData. The
		/// connectivity check comes before the patientId check, so a chat without a patient can
		/// still show the offline alert.
		/// </summary>
		private async void GetPatientRemote()
		{
			if (CommonUtils.isInternetAvailable() == false)
			{
				await _dialogService.DisplayAlertAsync(AppResources.achtung, AppResources.keine_internetverbindung, "OK");
				return;
			}

			try
			{
				if (SelectedChat.patientId == 0)
				{
					return;
				}

				IsBusy = true;
				_remoteDataManager.RequestClient(SelectedChat.patientId);
			}
			catch (Exception ex)
			{
				_mitaroLogger.Error(ex.Message, ex);
			}
		}

		/// <summary>
		/// For group chats the confirm button reads as leaving the group, otherwise as deleting the
		/// chat. Connectivity is checked only after the user confirms, and the result arrives as
		/// CHAT_USERS_DEL.
		/// </summary>
		private async void DeleteChat()
		{
			string actionText;
			if (_selectedChat.gruppenChat)
			{
				actionText = AppResources.gruppe_verlassen;
			}
			else
			{
				actionText = AppResources.delete_chat;
			}
			if (await _dialogService.DisplayAlertAsync(AppResources.chat_verlassen_title, AppResources.chat_verlassen_message, actionText, AppResources.abbrechen))
			{
				if (CommonUtils.isInternetAvailable() == false)
				{
					await _dialogService.DisplayAlertAsync(AppResources.achtung, AppResources.keine_internetverbindung, "OK");
					return;
				}

				IsBusy = true;
				_websocketManager.deleteChat(_selectedChat.chatId);
			}
		}

		private async void AddParticipants()
		{
			// Must be set before navigating, so that OnDisappearing keeps the websocket
			// subscriptions.
			_unsubscribeWebsocket = false;
			NavigationParameters parameters = new NavigationParameters();
			parameters.Add("PARAM_CHAT", _selectedChat);
			await _navigationService.NavigateAsync("UpdateParticipantsPage", parameters, useModalNavigation: false, animated: false);
		}

		private async void LeerenVerlauf()
		{
			// Connectivity is checked only after confirmation; unlike the other actions, IsBusy is
			// not set here.
			if (await _dialogService.DisplayAlertAsync(AppResources.abfrage_verlauf_leeren_title, AppResources.abfrage_verlauf_leeren, AppResources.verlauf_leeren, AppResources.abbrechen))
			{
				if (CommonUtils.isInternetAvailable() == false)
				{
					await _dialogService.DisplayAlertAsync(AppResources.achtung, AppResources.keine_internetverbindung, "OK");
					return;
				}

				_websocketManager.deleteMessages(_selectedChat.chatId);
			}
		}

		public async void OnItemSelected(UserDto userDto)
		{
			if (userDto == null)
			{
				return;
			}

			// The synthetic add entry is recognised by its "groupIcon" status and opens the
			// add-participants flow; any other participant opens its user information page.
			if (userDto.status == "groupIcon")
			{
				AddParticipantsCommand.Execute();
			}
			else
			{
				NavigationParameters parameters = new NavigationParameters();
				parameters.Add("PARAM_USERINFO", userDto);
				await _navigationService.NavigateAsync("UserInformationPage", parameters, useModalNavigation: false, animated: false);
			}
		}

		public void OnNavigatedFrom(INavigationParameters parameters)
		{
		}

		public void OnNavigatedTo(INavigationParameters parameters)
		{
			try
			{
				if (parameters != null)
				{
					if (parameters.ContainsKey("PARAM_CHAT"))
					{
						SelectedChat = (ChatDto)parameters["PARAM_CHAT"];
						ChatImage = SelectedChat.image;
						if (SelectedChat != null)
						{
							// The list is built before AddTeilnehmerElement runs, so non-owners
							// see only the real participants.
							ParticipantsList = new ObservableCollection<UserDto>(SelectedChat.participants);
							TeilnehmerCount = GetFormattedTeilnehmerCount();
							// IsOwner becomes true only in a group chat whose first admin is the
							// current user; a group chat with another admin leaves IsOwner
							// unchanged.
							if (_selectedChat.gruppenChat)
							{
								UserDto admin = _selectedChat.participants.FirstOrDefault(p => p.admin == true);
								if (admin != null && admin.openId == _currentUserManager.CurrentUser.openId)
								{
									IsOwner = true;
									AddTeilnehmerElement();
								}
							}
							else
							{
								IsOwner = false;
							}

							// Starts the server refresh; the result arrives later through the
							// GET_CHAT event.
							RefreshRemoteData();
						}
					}

					if (parameters.ContainsKey(NAVPARAMKEY_REFRESH))
					{
						var value = (bool)parameters[NAVPARAMKEY_REFRESH];
						if (value == true)
						{
							RefreshLocalData();
						}
					}
				}
			}
			catch (Exception ex)
			{
				_mitaroLogger.Error(ex.Message, ex);
			}
		}

		public void OnAppearing()
		{
			// Subscribes only when the flag is true. After returning from UpdateParticipantsPage
			// the subscriptions are still active, so the flag is simply reset.
			if (_unsubscribeWebsocket)
			{
				_eventAggregator.GetEvent<WebsocketProcessMessage>().Subscribe(OnWebsocketProcessMessage);
				_eventAggregator.GetEvent<WebsocketErrorMessage>().Subscribe(OnWebsocketErrorMessage);
			}
			else
			{
				_unsubscribeWebsocket = true;
			}
		}

		public void OnDisappearing()
		{
			if (_unsubscribeWebsocket)
			{
				_eventAggregator.GetEvent<WebsocketProcessMessage>().Unsubscribe(OnWebsocketProcessMessage);
				_eventAggregator.GetEvent<WebsocketErrorMessage>().Unsubscribe(OnWebsocketErrorMessage);
			}
		}

		public void OnNavigatingTo(INavigationParameters parameters)
		{
		}

		/// <summary>
		/// Changes SelectedChat.participants in place by inserting the add entry at index 0. The
		/// check by name prevents a second entry on repeated calls. HideContextAction is set only
		/// when an entry is inserted, and non-owners get the list unchanged.
		/// </summary>
		private void AddTeilnehmerElement()
		{
			if (SelectedChat.participants == null)
			{
				SelectedChat.participants = new List<UserDto>();
			}

			if (IsOwner == true)
			{
				if (!SelectedChat.participants.Exists(p => p.name == "Teilnehmer hinzufügen..."))
				{
					HideContextAction = true;
					UserDto userDto = new UserDto();
					userDto.firstName = "Teilnehmer";
					userDto.lastName = "hinzufügen...";
					userDto.status = "groupIcon";
					userDto.image = "add_group.png";
					userDto.name = "Teilnehmer hinzufügen...";
					SelectedChat.participants.Insert(0, userDto);
				}
			}
			ParticipantsList = new ObservableCollection<UserDto>(SelectedChat.participants);
		}

		/// <summary>
		/// Excludes the synthetic entry by name. For example, [add entry, A, B] gives count 2 and
		/// so "2 " followed by the chat_teilnehmer resource.
		/// </summary>
		private string GetFormattedTeilnehmerCount()
		{
			var count = 0;

			if (SelectedChat != null)
			{
				if (SelectedChat.participants != null)
				{
					var participants = SelectedChat.participants.FindAll(p => p.name != "Teilnehmer hinzufügen...");
					if (participants != null)
					{
						count = participants.Count;
					}
				}
			}
			return String.Format("{0} {1}", count, AppResources.chat_teilnehmer);
		}

		public async void OnDeleteTeilnehmerClicked(UserDto userDto)
		{
			if (await _dialogService.DisplayAlertAsync(AppResources.teilnehmer_entfernen_title, AppResources.teilnehmer_entfernen_message, AppResources.ja, AppResources.abbrechen))
			{
				UpdateParticipants(userDto);
			}
		}

		/// <summary>
		/// Builds the new participant list without the synthetic entry and without the user being
		/// removed. For example, [add entry, A] with A removed gives 0 entries, so an alert is
		/// shown and nothing is sent. The result arrives as a CHAT_UPDATE event.
		/// </summary>
		private async void UpdateParticipants(UserDto userDto)
		{
			if (userDto == null)
			{
				return;
			}

			if (CommonUtils.isInternetAvailable() == false)
			{
				await _dialogService.DisplayAlertAsync(AppResources.achtung, AppResources.keine_internetverbindung, "OK");
				return;
			}

			List<UserDto> remainingParticipants = SelectedChat.participants.FindAll(p => p.name != "Teilnehmer hinzufügen..." && p.openId != userDto.openId);
			if (remainingParticipants.Count == 0)
			{
				await _dialogService.DisplayAlertAsync(AppResources.achtung, AppResources.keine_teilnehmer, "OK");
				return;
			}

			IsBusy = true;
			_remoteDataManager.updateChat(SelectedChat, remainingParticipants);
		}

		public async Task OnImageTapped()
		{
			try
			{
				string action = "";

				// Only a participant marked admin gets the action sheet. If the current user has
				// no entry here, this line throws and the catch below logs it.
				if (_selectedChat.participants.FirstOrDefault(u => u.openId == CurrentUserManager.Instance.CurrentUser.openId).admin == true)
				{
					action = await _dialogService.DisplayActionSheetAsync(AppResources.aktion_auswaehlen, AppResources.abbrechen, null, AppResources.bild_anzeigen, AppResources.bild_aendern);

					if (action == AppResources.bild_aendern)
					{
						if (CommonUtils.isInternetAvailable() == false)
						{
							await _dialogService.DisplayAlertAsync(AppResources.achtung, AppResources.keine_internetverbindung, "OK");
							return;
						}

						string fileSource = await _dialogService.DisplayActionSheetAsync(AppResources.dateiquelle, AppResources.abbrechen, null, AppResources.kamera, AppResources.gallerie);

						if (fileSource == AppResources.kamera)
						{
							await TakePhoto();
						}
						else if (fileSource == AppResources.gallerie)
						{
							await PickPhoto();
						}
					}
				}

				// Non-admins leave action empty and go straight to the full-screen view. For
				// admins, choosing to change the image skips the viewer, and any other result such
				// as cancel does nothing.
				if (action == "" || action == AppResources.bild_anzeigen)
				{
					var param = new NavigationParameters();
					param.Add("PARAM_IMAGEPATH", SelectedChat.image);
					await _navigationService.NavigateAsync("ImageVollbildPage", param, useModalNavigation: false, animated: true);
				}
			}
			catch (Exception ex)
			{
				_mitaroLogger.Error(ex.Message, ex);
			}
		}

		private async Task PickPhoto()
		{
			// The media plugin is initialised before any support flags are read.
			await CrossMedia.Current.Initialize();

			if (!CrossMedia.Current.IsPickPhotoSupported)
			{
				await _dialogService.DisplayAlertAsync(AppResources.achtung, AppResources.no_camera, "OK");
				return;
			}

			// The photo permission is only checked, never requested; if it is not granted, a
			// German message explains that the permission is needed.
			var cameraStatus = await CrossPermissions.Current.CheckPermissionStatusAsync(Permission.Photos);

			if (cameraStatus == PermissionStatus.Granted)
			{
				try
				{
					_mediaFile = await CrossMedia.Current.PickPhotoAsync();
				}
				catch (Exception ex)
				{
					_mitaroLogger.Error(ex.Message, ex);
					return;
				}

				if (_mediaFile == null)
				{
					return;
				}

				IsBusy = true;
				ChatImage = _mediaFile.Path;
				await SaveChat();
			}
			else
			{
				await _dialogService.DisplayAlertAsync("Berechtigung benötigt", "Um diese Funktion benutzen zu können, müssen Sie die entsprechende Berechtigung vergeben.", "OK");
			}
		}

		private async Task TakePhoto()
		{
			await CrossMedia.Current.Initialize();

			if (!CrossMedia.Current.IsCameraAvailable || !CrossMedia.Current.IsTakePhotoSupported)
			{
				await _dialogService.DisplayAlertAsync(AppResources.achtung, AppResources.no_camera, "OK");
				return;
			}

			var cameraStatus = await CrossPermissions.Current.CheckPermissionStatusAsync(Permission.Camera);
			if (cameraStatus == PermissionStatus.Granted)
			{
				// The file is saved to the album under the "One" directory, named from the local
				// time, for example one20240102030405.jpg.
				_mediaFile = await CrossMedia.Current.TakePhotoAsync(new StoreCameraMediaOptions
				{
					SaveToAlbum = true,
					Directory = "One",
					Name = "one" + string.Format("{0:yyyyMMddHHmmss}", DateTime.Now.ToLocalTime()) + ".jpg"
				});

				if (_mediaFile == null)
				{
					return;
				}

				IsBusy = true;
				ChatImage = _mediaFile.Path;
				await SaveChat();
			}
			else
			{
				await _dialogService.DisplayAlertAsync("Berechtigung benötigt", "Um diese Funktion benutzen zu können, müssen Sie die entsprechende Berechtigung vergeben.", "OK");
			}
		}

		/// <summary>
		/// Uploads the file, then calls downloadImage for the returned remote path. If either call
		/// fails, ChatImage goes back to the chat's current image, IsBusy is cleared and the
		/// exception is rethrown to OnImageTapped, which logs it.
		/// </summary>
		private async Task SaveChat()
		{
			if (!string.IsNullOrEmpty(_mediaFile.Path))
			{
				string remoteImagePath;
				try
				{
					remoteImagePath = await _chatRestful.uploadFile(_mediaFile.Path);

					await _chatRestful.downloadImage(remoteImagePath, false, 200);
				}
				catch (Exception)
				{
					ChatImage = SelectedChat.image;
					IsBusy = false;
					throw;
				}

				// The image fields are set here, before the chat is saved and sent.
				SelectedChat.image = remoteImagePath;
				ChatImage = remoteImagePath;

				IsBusy = false;
				await _localDataManager.saveChatDto(SelectedChat);

				// This is the same list that SelectedChat holds, so removing the add entry removes
				// it from SelectedChat too. ParticipantsList is a separate collection and still
				// shows it. AddTeilnehmerElement adds it back when the CHAT_UPDATE reply is
				// processed.
				var participants = SelectedChat.participants;

				// Here the synthetic entry is matched by its image file name, not by name or
				// status as elsewhere.
				var addGroupUser = participants.FirstOrDefault(p => p.image == "add_group.png");
				if (addGroupUser != null)
				{
					participants.Remove(addGroupUser);
				}

				_websocketManager.updateChat(SelectedChat, participants);
			}
			else
			{
				IsBusy = false;
			}
		}

		public void OnBackClicked()
		{
			// Back navigation is marshalled to the main thread, and any navigation exception is
			// logged instead of being raised.
			Device.BeginInvokeOnMainThread(async () =>
			{
				try
				{
					await _navigationService.GoBackAsync(useModalNavigation: false, animated: false);
				}
				catch (Exception ex)
				{
					_mitaroLogger.Error(ex.Message, ex);
				}
			});
		}
	}
}
