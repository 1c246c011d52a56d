/*
 * Keeps one WebSocketSharp connection to the chat server, sends requests built by
 * WebsocketRequestFactory over it, and writes the server's replies and pushed events into the
 * local data manager. connect(token, eventAggregator, logger) must run first: it builds the socket
 * with session cookies, wires the four socket handlers and sets the event aggregator and logger
 * that those handlers use. Each incoming frame is parsed into an AntwortDto and dispatched by its
 * socketevent name to a process method, which downloads images and saves or deletes chats,
 * messages, users, clients or tours. Unless it is null or a GET_CHATS_DELETED reply, the frame is
 * then republished to subscribers. Payloads that cannot go out while the socket is down are parked
 * in _sendQueue and replayed once the socket opens, and an unclean close schedules a reconnect
 * after ten seconds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Net.Http;
using System.Net.Http.Headers;
using WebSocketSharp;
using Mitaro3Toolkit;
using Prism.Events;
using System.IO;
using Newtonsoft.Json;
using Prism;
using Xamarin.Forms;
using Xamarin.Essentials;

namespace One.Shared
{
    /// <summary>
    /// One instance holds the socket, the pending send queue and the connection flags that the
    /// socket handlers and the public request methods share.
    /// </summary>
    public class WebsocketManager : IWebsocketManager
    {
        /// <summary>
        /// Read from ServerManager on every access, so each socket that connect(token, ...) builds
        /// uses whatever server address is current at that moment.
        /// </summary>
        private string WSURL
        {
            get
            { return ServerManager.WSURL; }
        }
        private WebSocket websocket;
        private IMitaroLogger _mitaroLogger;
        private ICurrentUserManager _currentUserManager;
        /// <summary>
        /// Payloads waiting for an open socket. reconnect(data) appends to the end, and
        /// processSendQueue sends from the front once OnOpened fires.
        /// </summary>
        private List<string> _sendQueue;
        /// <summary>
        /// Set in OnOpened and cleared in OnClosed. OnClosed uses it to tell a close that came
        /// without a successful open apart from a drop of a live connection.
        /// </summary>
        private bool _isConnected;
        /// <summary>
        /// Set only in OnClosed and never cleared in this class, so the unreachable message and the
        /// dashboard navigation happen at most once per instance.
        /// </summary>
        private bool _isAlreadyNavigatedToDashboard;
        /// <summary>
        /// Raised together with the unreachable message. OnOpened clears it and shows the
        /// reconnected message, so that message appears only after a reported outage.
        /// </summary>
        private bool _isServerDown;
        IOneAuthentication _authentication;
        IEventAggregator _eventAggregator;
        ILocalDataManager _localDataManager;
        /// <summary>
        /// The logger and event aggregator stay unset until connect(token, ...) runs, so no socket
        /// handler may fire before that call.
        /// </summary>
        public WebsocketManager()
        {
            baseInit();
        }
        private void baseInit()
        {
            _currentUserManager = One.CurrentUserManager.Instance;
            _sendQueue = new List<string>();
            _isConnected = false;
            _authentication = DependencyServiceManager.DependencyService.Get<IOneAuthentication>();
            // A provisional store built with the dependency-service logger. connect(token, ...)
            // replaces it with one built on the logger passed there.
            _localDataManager = new SqliteLocalDataManager(DependencyServiceManager.DependencyService.Get<IMitaroLogger>());
        }
        /// <summary>
        /// async void socket handler. It marks the connection up first, announces recovery if an
        /// outage was shown, publishes WEBSOCKET_OPENED, and only then replays the queued payloads.
        /// </summary>
        private async void OnOpened(object sender, EventArgs e)
        {
            _mitaroLogger.Info("Websocket Opened");
            _isConnected = true;
            if (_isServerDown)
            {
                _isServerDown = false;
                DependencyServiceManager.DependencyService.Get<IMessageBar>()?.showMessage("Mit Chat-Server verbunden", "Die Chat-Funktionalität steht wieder zur Verfügung.", MessageTypeEnm.INFO);
            }
            AntwortDto antwortDto = new AntwortDto();
            antwortDto.socketevent = SocketEventsEnm.WEBSOCKET_OPENED.Name;
            _eventAggregator.GetEvent<WebsocketMessages>().Publish(antwortDto);
            // The queued payloads go through send, which checks websocket.IsAlive and not
            // _isConnected, so by now the socket must already report alive for the replay to
            // succeed.
            await processSendQueue();
        }
        /// <summary>
        /// The reply is stored by processAnwort before it is published, so subscribers to
        /// WebsocketProcessMessage read local data that already contains it.
        /// </summary>
        private async void OnMessageReceived(object sender, MessageEventArgs e)
        {
            AntwortDto antwortDto = await JsonParser.ParseAntwortDtoAsync(e.Data);
            await processAnwort(antwortDto);
            // GET_CHATS_DELETED replies are not published. Their handler sends a GET_CHATS_PERIOD
            // request, and that reply is published instead.
            if (antwortDto != null && antwortDto.socketevent != SocketEventsEnm.GET_CHATS_DELETED.Name)
            {
                _eventAggregator.GetEvent<WebsocketProcessMessage>().Publish(antwortDto);
            }
        }
        /// <summary>
        /// Dispatches by exact string comparison of socketevent against each event's Name, and the
        /// first match wins. Null replies, null data and unknown event names return without
        /// touching the store. The data is handed on as its ToString() text, which each handler
        /// parses again into its own DTO type.
        /// </summary>
        private async Task processAnwort(AntwortDto antwortDto)
        {
            if (antwortDto == null)
            {
                return;
            }
            if (antwortDto.data == null)
            {
                return;
            }
            if (antwortDto.socketevent == SocketEventsEnm.MESSAGE_IN.Name)
            {
                await processMessageIn(antwortDto.data.ToString());
            }
            else if (antwortDto.socketevent == SocketEventsEnm.CHAT_CREATE_OBSERVES.Name)
            {
                await processChatCreateObserves(antwortDto.data.ToString());
            }
            else if (antwortDto.socketevent == SocketEventsEnm.CHAT_USERS_DEL.Name)
            {
                await processChatUsersDel(antwortDto.data.ToString());
            }
            else if (antwortDto.socketevent == SocketEventsEnm.CHAT_USERS_UPDATE.Name)
            {
                await processChatUsersUpdate(antwortDto.data.ToString());
            }
            else if (antwortDto.socketevent == SocketEventsEnm.CHAT_UPDATE.Name)
            {
                await processChatUpdate(antwortDto.data.ToString());
            }
            else if (antwortDto.socketevent == SocketEventsEnm.GET_CHATS.Name)
            {
                // Full chat lists are saved with checkDeleted true, while period replies pass
                // false through processGetChatsPeriod.
                await processGetChats(antwortDto.data.ToString(), true);
            }
            else if (antwortDto.socketevent == SocketEventsEnm.GET_CHATS_PERIOD.Name)
            {
                await processGetChatsPeriod(antwortDto.data.ToString());
            }
            else if (antwortDto.socketevent == SocketEventsEnm.GET_USERS.Name)
            {
                await processGetUsers(antwortDto.data.ToString());
            }
            else if (antwortDto.socketevent == SocketEventsEnm.CHAT_CREATE.Name)
            {
                await processChatCreate(antwortDto.data.ToString());
            }
            else if (antwortDto.socketevent == SocketEventsEnm.CHAT_MESSAGES_DEL.Name)
            {
                await processDeleteMessages(antwortDto.data.ToString());
            }
            else if (antwortDto.socketevent == SocketEventsEnm.CHAT_MESSAGES_UPDATE.Name)
            {
                await processUpdateMessages(antwortDto.data.ToString());
            }
            else if (antwortDto.socketevent == SocketEventsEnm.GET_CHAT.Name)
            {
                await processGetChat(antwortDto.data.ToString());
            }
            else if (antwortDto.socketevent == SocketEventsEnm.CHAT_USERS_ADD.Name)
            {
                await processAddUsers(antwortDto.data.ToString());
            }
            else if (antwortDto.socketevent == SocketEventsEnm.GET_CHAT_MESSAGES.Name)
            {
                // Message lists from GET_CHAT_MESSAGES are saved with checkDeleted false.
                await processGetMessages(antwortDto.data.ToString(), false);
            }
            else if (antwortDto.socketevent == SocketEventsEnm.GET_CHAT_MESSAGES_PERIOD.Name)
            {
                await processGetMessagesPeriod(antwortDto.data.ToString());
            }
            else if (antwortDto.socketevent == SocketEventsEnm.GET_CLIENTS.Name)
            {
                await processGetClients(antwortDto.data.ToString());
            }
            else if (antwortDto.socketevent == SocketEventsEnm.USER_HAS_UEBERGABEBUCH.Name)
            {
                await processHasUebergabebuch(antwortDto.data.ToString());
            }
            else if (antwortDto.socketevent == SocketEventsEnm.GET_CLIENT.Name)
            {
                await processGetClient(antwortDto.data.ToString());
            }
            else if (antwortDto.socketevent == SocketEventsEnm.GET_TOURS.Name)
            {
                await processGetTours(antwortDto.data.ToString());
            }
            else if (antwortDto.socketevent == SocketEventsEnm.GET_CHATS_DELETED.Name)
            {
                // This step is the middle of a chain. requestChatsPeriod sends GET_CHATS_DELETED,
                // the listed chats are removed here, and the GET_CHATS_PERIOD reply that follows
                // is handled by processGetChatsPeriod.
                await processGetChatsDeleted(antwortDto.data.ToString());
                string json = await WebsocketRequestFactory.Create(SocketEventsEnm.GET_CHATS_PERIOD);
                await send(json);
            }
        }

        /// <summary>
        /// A null or empty list leaves the store untouched.
        /// </summary>
        private async Task processUpdateMessages(string json)
        {
            List<MessageDto> messageDtos = await JsonParser.ParseMessageDtosAsync(json);
            if (messageDtos != null && messageDtos.Count > 0)
            {
                await _localDataManager.updateMessagesForChat(messageDtos);
            }
        }

        /// <summary>
        /// The order matters. First the chat image is downloaded, then the locally known client is
        /// attached, then the chat is saved, and only then is the chat's message history fetched
        /// over REST and saved under its chatId. Any exception, for example from a null parse
        /// result, is logged and stops the remaining steps.
        /// </summary>
        private async Task processChatCreate(string json)
        {
            try
            {
                ChatDto chatDto = await JsonParser.ParseChatDtoAsync(json);
                

                IChatRestful chatRestful = DependencyServiceManager.DependencyService.Get<IChatRestful>();
                if (!string.IsNullOrEmpty(chatDto.image))
                {
                    await chatRestful.downloadImage(chatDto.image, false, 200);
                }
                // A patientId of 0 means no patient. Otherwise, when the reply carries only the
                // id, the client record is looked up in the local store.
                if (chatDto.patientId != 0 && chatDto.patient == null)
                {
                    chatDto.patient = await _localDataManager.getKlient(chatDto.patientId);
                }
                await _localDataManager.saveChatDto(chatDto);
                List<MessageDto> messageDtos = await chatRestful.GetNachrichtenAsync(chatDto.chatId);
                await _localDataManager.saveMessageDtos(messageDtos, chatDto.chatId, false);
            }
            catch (Exception ex)
            {
                _mitaroLogger.Error(ex.Message, ex);
            }
        }

        /// <summary>
        /// Downloads user avatars, saves the users, then replaces every matching participant entry
        /// in every local chat with the fresh user object, keeping the entry's admin flag and read
        /// time. Every chat is re-saved, even those with no matching participant.
        /// </summary>
        private async Task processGetUsers(string json)
        {
            bool isChatUpdated = false;
            List<UserDto> userDtos = await JsonParser.ParseUserDtosAsync(json);
            IChatRestful chatRestful = DependencyServiceManager.DependencyService.Get<IChatRestful>();
            foreach (UserDto userDto in userDtos)
            {
                if (!string.IsNullOrEmpty(userDto.image))
                {
                    await chatRestful.downloadImage(userDto.image, false, 200);
                }
            }
            await _localDataManager.saveUserDtos(userDtos, true);
            List<ChatDto> chats = await _localDataManager.getAllChats();
            foreach (ChatDto chatDto in chats)
            {
                foreach(UserDto userDto in userDtos)
                {
                    if (chatDto.participants.Exists(u => u.openId == userDto.openId))
                    {
                        if (!isChatUpdated)
                        {
                            isChatUpdated = true;
                        }

                        UserDto chatUserDto = chatDto.participants.Where(u => u.openId == userDto.openId).FirstOrDefault();
                        int inx = chatDto.participants.IndexOf(chatUserDto);
                        if (inx != -1)
                        {
                            // The user list knows nothing of the chat, so the admin flag and read
                            // time stay from the chat's own entry.
                            userDto.admin = chatUserDto.admin;
                            userDto.lastMessageReadAt = chatUserDto.lastMessageReadAt;
                            chatDto.participants[inx] = userDto;
                        }
                    }
                }
                await _localDataManager.saveChatDto(chatDto);
                isChatUpdated = false;
            }
        }

        /// <summary>
        /// Downloads each chat's image and fills in missing patients before one bulk save. A null
        /// or empty list returns before any download or store call, and checkDeleted is passed
        /// straight to saveChatDtos.
        /// </summary>
        private async Task processGetChats(string json, bool checkDeleted)
        {
            List<ChatDto> chatDtos = await JsonParser.ParseChatDtosAsync(json);
            IChatRestful chatRestful = DependencyServiceManager.DependencyService.Get<IChatRestful>();
            if (chatDtos == null || chatDtos.Count == 0)
            {
                return;
            }
            foreach (var chatDto in chatDtos)
            {
                if (!string.IsNullOrEmpty(chatDto.image))
                {
                    await chatRestful.downloadImage(chatDto.image, false, 200);
                }
                if (chatDto.patientId != 0 && chatDto.patient == null)
                {
                    chatDto.patient = await _localDataManager.getKlient(chatDto.patientId);
                }
            }
            await _localDataManager.saveChatDtos(chatDtos, checkDeleted);
        }

        /// <summary>
        /// The reply is an envelope holding the chats in data and an upper bound in toTimestamp, in
        /// milliseconds. After saving, log entry 0 receives that bound moved back ten minutes, for
        /// example 3,600,000 becomes 3,000,000. This happens even when the chat list is empty, as
        /// long as data is not null.
        /// </summary>
        private async Task processGetChatsPeriod(string json)
        {
            if (string.IsNullOrEmpty(json))
            {
                return;
            }
            AntwortPeriodChatsDto antwortPeriodChatDto = await JsonParser.ParseAntwortPeriodChatsDtoAsync(json);
            if ((antwortPeriodChatDto != null) && (antwortPeriodChatDto.data != null))
            {
                await processGetChats(antwortPeriodChatDto.data.ToString(), false);
                DateTime toTime = CommonUtils.DateTimeFromMilliseconds(antwortPeriodChatDto.toTimestamp);
                toTime = toTime.AddMinutes(-10);
                await _localDataManager.updateWebservicelog(0, CommonUtils.MillisecondsFromDateTime(toTime));
            }
        }

        /// <summary>
        /// Single-chat counterpart of processGetChats: image download and patient lookup, then one
        /// save. It runs for GET_CHAT replies, which requestChat asks for after incoming messages
        /// and message deletions.
        /// </summary>
        private async Task processGetChat(string json)
        {
            ChatDto chatDto = await JsonParser.ParseChatDtoAsync(json);
            IChatRestful chatRestful = DependencyServiceManager.DependencyService.Get<IChatRestful>();
            if (!string.IsNullOrEmpty(chatDto.image))
            {
                await chatRestful.downloadImage(chatDto.image, false, 200);
            }
            if (chatDto.patientId != 0 && chatDto.patient == null)
            {
                chatDto.patient = await _localDataManager.getKlient(chatDto.patientId);
            }
            await _localDataManager.saveChatDto(chatDto);
        }

        /// <summary>
        /// Handles the CHAT_USERS_DEL event, the same name that deleteChat sends. Only a reply
        /// without the error flag removes the local chat, and parse failures are logged.
        /// </summary>
        private async Task processChatUsersDel(string json)
        {
            try
            {
                ActionAntwortDto actionAntwortDto = JsonConvert.DeserializeObject<ActionAntwortDto>(json);

                // chat was deleted. Delete the local chat
                if (!actionAntwortDto.error)
                {
                    await _localDataManager.deleteChat(actionAntwortDto.chatId);
                }
            }
            catch (Exception ex)
            {
                _mitaroLogger.Error(ex.Message, ex);
            }
        }

        /// <summary>
        /// Saves the users, then walks the one-to-one chats and copies the first updated user other
        /// than the current user into the chat's name and image. It then returns, so at most one
        /// chat changes per event. Example: with updates for users A and B and a group chat
        /// followed by a direct chat with B, only the direct chat with B is updated.
        /// </summary>
        private async Task processChatUsersUpdate(string json)
        {
            try
            {
                List<UserDto> userDtos = await JsonParser.ParseUserDtosAsync(json);
                if (userDtos != null && userDtos.Count > 0)
                {
                    await _localDataManager.saveUserDtos(userDtos, false);
                    List<ChatDto> chats = await _localDataManager.getAllChats();
                    foreach (ChatDto chat in chats)
                    {
                        if (!chat.gruppenChat)
                        {
                            foreach (UserDto user in userDtos)
                            {
                                if (user.openId != _currentUserManager.CurrentUser.openId && chat.participants.Exists(u => u.openId == user.openId))
                                {
                                    IChatRestful chatRestful = DependencyServiceManager.DependencyService.Get<IChatRestful>();
                                    await chatRestful.downloadImage(user.image, false, 200);
                                    chat.image = user.image;
                                    chat.name = user.formattedName;
                                    await _localDataManager.saveChatDto(chat);
                                    return;
                                }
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
        /// Error replies are logged with the server's message and change nothing. A valid chat is
        /// then either deleted or saved, depending on whether the current user is still a
        /// participant.
        /// </summary>
        private async Task processChatUpdate(string json)
        {
            try
            {
                UpdateChatDto updateChatDto = await JsonParser.ParseUpdateChatDtoAsync(json);
                if (updateChatDto == null)
                {
                    return;
                }

                if (updateChatDto.error)
                {
                    _mitaroLogger.Error(updateChatDto.message, null);
                    return;
                }

                if (updateChatDto.chatDto == null)
                {
                    return;
                }

                UserDto currentUserInParticipants = updateChatDto.chatDto.participants.Where(u => u.openId == _currentUserManager.CurrentUser.openId).FirstOrDefault();
                if (currentUserInParticipants == null || string.IsNullOrEmpty(currentUserInParticipants.openId)) // Der current User ist nicht mehr Mitglied im Chat (wurde entfernt).
                {
                    await _localDataManager.deleteChat(updateChatDto.chatDto.chatId);
                }
                else  // current User ist Mitglied, also den aktualisierten Chat speichern.
                {
                    await _localDataManager.saveChatDto(updateChatDto.chatDto);
                }
            }
            catch (Exception ex)
            {
                _mitaroLogger.Error(ex.Message, ex);
            }
        }

        /// <summary>
        /// Same flow as processChatCreate, but without the patient lookup before saving.
        /// </summary>
        private async Task processChatCreateObserves(string json)
        {
            try
            {
                ChatDto chatDto = await JsonParser.ParseChatDtoAsync(json);
                IChatRestful chatRestful = DependencyServiceManager.DependencyService.Get<IChatRestful>();
                if (!string.IsNullOrEmpty(chatDto.image))
                {
                    await chatRestful.downloadImage(chatDto.image, false, 200);
                }
                await _localDataManager.saveChatDto(chatDto);
                List<MessageDto> messageDtos = await chatRestful.GetNachrichtenAsync(chatDto.chatId);
                await _localDataManager.saveMessageDtos(messageDtos, chatDto.chatId, false);
            }
            catch (Exception ex)
            {
                _mitaroLogger.Error(ex.Message, ex);
            }
        }

        /// <summary>
        /// Downloads an attached image in the larger size only when no file of that name is in the
        /// documents folder, saves the message even if the download failed, and then requests the
        /// chat again so that the GET_CHAT reply refreshes it. Messages containing the leave-group
        /// text skip that request.
        /// </summary>
        private async Task processMessageIn(string json)
        {
            try
            {
                MessageDto messageDto = await JsonParser.ParseMessageDtoAsync(json);
                IChatRestful chatRestful = DependencyServiceManager.DependencyService.Get<IChatRestful>();
                if (!string.IsNullOrEmpty(messageDto.image))
                {
                    // Prüfen, ob Datei bereits existiert.
                    string filePath = Path.Combine(CommonUtils.getDocumentsPath(), Path.GetFileName(messageDto.image));
                    if (!CommonUtils.FileExists(filePath))
                    {
                        try
                        {
                            await chatRestful.downloadImage(messageDto.image, true, 400);
                        }
                        catch (Exception ex)
                        {
                            _mitaroLogger.Error(ex.Message, ex);
                        }
                    }
                }
                await _localDataManager.saveMessageDto(messageDto);
                if (!messageDto.message.Contains("hat die Gruppe verlassen"))
                {
                    requestChat(messageDto.chatId);
                }
                
            }
            catch (Exception ex)
            {
                _mitaroLogger.Error(ex.Message, ex);
            }
        }

        /// <summary>
        /// On success, all local messages of the chat are deleted and the chat is requested again.
        /// On failure, the server message is published as a WebsocketErrorMessage and nothing is
        /// deleted.
        /// </summary>
        private async Task processDeleteMessages(string json)
        {
            ActionAntwortDto actionAntwortDto = await JsonParser.ParseActionAntwortDtoAsync(json);
            if (!actionAntwortDto.error)
            {
                await _localDataManager.deleteMessagesForChat(actionAntwortDto.chatId);
                requestChat(actionAntwortDto.chatId);
            }
            else
            {
                _eventAggregator.GetEvent<WebsocketErrorMessage>().Publish(new Exception(actionAntwortDto.message));
            }
        }

        /// <summary>
        /// A successful reply stores nothing here. Only an error reply is forwarded to subscribers.
        /// </summary>
        private async Task processAddUsers(string json)
        {
            try
            {
                ActionAntwortDto actionAntwortDto = await JsonParser.ParseActionAntwortDtoAsync(json);
                if (actionAntwortDto.error)
                {
                    _eventAggregator.GetEvent<WebsocketErrorMessage>().Publish(new Exception(actionAntwortDto.message));
                }
            }
            catch (Exception ex)
            {
                _mitaroLogger.Error(ex.Message, ex);
            }
        }

        /// <summary>
        /// Any offline message whose tmpId matches a returned message is deleted before the save,
        /// so the server copy takes its place. The whole list is saved under the first message's
        /// chatId, so every message in one reply is treated as belonging to one chat. An empty list
        /// returns before ElementAt(0) is reached.
        /// </summary>
        private async Task processGetMessages(string json, bool checkDeleted)
        {
            List<MessageDto> messageDtos = await JsonParser.ParseMessageDtosAsync(json);
            if (messageDtos == null || messageDtos.Count == 0)
            {
                return;
            }
            foreach (var messageDto in messageDtos)
            {
                if (!string.IsNullOrEmpty(messageDto.tmpId))
                {
                    await _localDataManager.DeleteOfflineMessageByTmpId(messageDto.tmpId);
                }
            }
            await _localDataManager.saveMessageDtos(messageDtos, messageDtos.ElementAt(0).chatId, checkDeleted);
        }

        /// <summary>
        /// processGetMessages already saves the list and clears the tmpId copies, so the second
        /// loop finds those already removed. Unlike the chat period, the log entry for the first
        /// message's chat is moved to toTimestamp minus ten minutes only when the list is not
        /// empty.
        /// </summary>
        private async Task processGetMessagesPeriod(string json)
        {
            AntwortPeriodMessagesDto antwortPeriodMessagesDto = await JsonParser.ParseAntwortPeriodMessagesDtoAsync(json);
            if ((antwortPeriodMessagesDto != null) && (antwortPeriodMessagesDto.data != null))
            {
                List<MessageDto> messageDtos = await JsonParser.ParseMessageDtosAsync(antwortPeriodMessagesDto.data.ToString());
                await processGetMessages(antwortPeriodMessagesDto.data.ToString(), false);
                if (messageDtos != null && messageDtos.Count != 0)
                {
                    foreach (var messageDto in messageDtos)
                    {
                        if (!string.IsNullOrEmpty(messageDto.tmpId))
                        {
                            await _localDataManager.DeleteOfflineMessageByTmpId(messageDto.tmpId);
                        }
                    }

                    DateTime toTime = CommonUtils.DateTimeFromMilliseconds(antwortPeriodMessagesDto.toTimestamp);
                    toTime = toTime.AddMinutes(-10);
                    await _localDataManager.updateWebservicelog(messageDtos.ElementAt(0).chatId, CommonUtils.MillisecondsFromDateTime(toTime));
                }
            }
        }

        /// <summary>
        /// Images are downloaded one after another before a single bulk save. A null or empty list
        /// saves nothing, and failures are logged.
        /// </summary>
        private async Task processGetClients(string json)
        {
            try
            {
                List<KlientDto> klientDtos = await JsonParser.ParseKlientDtosAsync(json);
                IChatRestful chatRestful = DependencyServiceManager.DependencyService.Get<IChatRestful>();
                if (klientDtos != null && klientDtos.Count > 0)
                {
                    foreach (KlientDto klientDto in klientDtos)
                    {
                        if (!string.IsNullOrEmpty(klientDto.image))
                        {
                            await chatRestful.downloadImage(klientDto.image, false, 200);
                        }
                    }
                    await _localDataManager.saveKlientDtos(klientDtos);
                }
            }
            catch (Exception ex)
            {
                _mitaroLogger.Error(ex.Message, ex);
            }
        }

        /// <summary>
        /// Flattens the today, tomorrow and day-after-tomorrow buckets into one list, tagging each
        /// tour with its bucket name and the current UTC time in ticks. Null buckets are skipped,
        /// and the save runs only when at least one tour exists. Example: 2 tours today, a null
        /// tomorrow and 1 tour the day after give three rows tagged today, today and
        /// dayAfterTomorrow.
        /// </summary>
        private async Task processGetTours(string json)
        {
            try
            {
                TourenansichtDto tourenansichtDto = await JsonParser.ParseTourenansichtDtoAsync(json);

                List<TourDto> tourDtos = new List<TourDto>();
                if (tourenansichtDto != null)
                {
                    if (tourenansichtDto.today != null)
                    {
                        foreach (TourDto tourDto in tourenansichtDto.today)
                        {
                            tourDto.day = "today";
                            // DateTime.UtcNow is read for each tour separately, so the tick values
                            // within one batch can differ slightly.
                            tourDto.lastRefresh = DateTime.UtcNow.Ticks;
                            tourDtos.Add(tourDto);
                        }
                    }
                    if (tourenansichtDto.tomorrow != null)
                    {
                        foreach (TourDto tourDto in tourenansichtDto.tomorrow)
                        {
                            tourDto.day = "tomorrow";
                            tourDto.lastRefresh = DateTime.UtcNow.Ticks;
                            tourDtos.Add(tourDto);
                        }
                    }
                    if (tourenansichtDto.dayAfterTomorrow != null)
                    {
                        foreach (TourDto tourDto in tourenansichtDto.dayAfterTomorrow)
                        {
                            tourDto.day = "dayAfterTomorrow";
                            tourDto.lastRefresh = DateTime.UtcNow.Ticks;
                            tourDtos.Add(tourDto);
                        }
                    }
                    if (tourDtos.Count > 0)
                    {
                        await _localDataManager.SaveTourDtos(tourDtos, true);
                    }
                }
            }
            catch (Exception ex)
            {
                _mitaroLogger.Error(ex.Message, ex);
            }
        }

        /// <summary>
        /// Logs the error and forwards the exception to subscribers. Any retry is left to OnClosed.
        /// </summary>
        private void OnError(object sender, WebSocketSharp.ErrorEventArgs e)
        {
            _mitaroLogger.Error(e.Message, e.Exception);
            _eventAggregator.GetEvent<WebsocketErrorMessage>().Publish(e.Exception);
        }

        /// <summary>
        /// A close while _isConnected is false means the socket never opened, either on the first
        /// attempt or on a retry after a drop. Only the first such close shows the unreachable
        /// message, sends NavigateToDashboard through MessagingCenter and marks the server as down.
        /// </summary>
        private void OnClosed(object sender, WebSocketSharp.CloseEventArgs e)
        {
            bool wasClean = e.WasClean;
            if (!_isConnected && !_isAlreadyNavigatedToDashboard)
            {
                DependencyServiceManager.DependencyService.Get<IMessageBar>()?.showMessage("Chat-Server nicht erreichbar", "Die Chat-Funktionalität ist momentan eingeschränkt.", MessageTypeEnm.INFO);
                MessagingCenter.Send<IWebsocketManager>(this, "NavigateToDashboard");
                _isAlreadyNavigatedToDashboard = true;
                _isServerDown = true;
            }
            _isConnected = false;
            _mitaroLogger.Info("Websocket Closed " + e.Reason + " WasClean: " + e.WasClean.ToString());
            // Only unclean closes retry. After 10,000 ms, reconnect(null) queues nothing and calls
            // connect(), which does nothing without internet.
            if (!e.WasClean)
            {
                Task.Delay(10000).ContinueWith(async t =>
                {
                    await reconnect(null);
                });
            }
        }

        /// <summary>
        /// Builds a new socket for WSURL that carries the session token and the client type as
        /// cookies, wires the handlers, then connects. It must run before any other member that
        /// touches websocket, _eventAggregator or _mitaroLogger.
        /// </summary>
        public void connect(string token, IEventAggregator eventAggregator, IMitaroLogger mitaroLogger)
        {
            List<KeyValuePair<String, String>> headers = new List<KeyValuePair<String, String>>();
            // A new login replaces the socket, so the earlier one is closed first; otherwise it
            // stays open on the server and keeps taking events.
            websocket?.Close();
            websocket = new WebSocket(WSURL);
            // The session token and the client type travel as cookies on the handshake.
            WebSocketSharp.Net.Cookie iPlanetDirectoryProCookie = new WebSocketSharp.Net.Cookie("iPlanetDirectoryPro", token);
            WebSocketSharp.Net.Cookie anwendungCookie = new WebSocketSharp.Net.Cookie("anwendung", "mobile");
            websocket.SetCookie(iPlanetDirectoryProCookie);
            websocket.SetCookie(anwendungCookie);
            websocket.OnOpen += OnOpened;
            websocket.OnMessage += OnMessageReceived;
            websocket.OnError += OnError;
            websocket.OnClose += OnClosed;

            // These are assigned before this.connect() because OnOpened, OnError and OnClosed use
            // them and can run as soon as the connection attempt starts.
            _eventAggregator = eventAggregator;
            _mitaroLogger = mitaroLogger;
            // Replaces the store created in baseInit, so storage errors are logged through the
            // logger passed here.
            _localDataManager = new SqliteLocalDataManager(_mitaroLogger);

            this.connect();
        }

        /// <summary>
        /// A close that the library reports as clean skips the timed reconnect in OnClosed.
        /// </summary>
        public void close()
        {
            websocket.Close();
        }

        /// <summary>
        /// Like the other request methods, this is fire-and-forget: the reply arrives later through
        /// OnMessageReceived and processAnwort. If the socket is down, send hands the payload to
        /// reconnect.
        /// </summary>
        public async void requestChats()
        {
            string json = await WebsocketRequestFactory.Create(SocketEventsEnm.GET_CHATS);
            await send(json);
        }

        public async void requestChat(long chatId)
        {
            string json = await WebsocketRequestFactory.Create(SocketEventsEnm.GET_CHAT, chatId);
            await send(json);
        }


        public async void requestMessagesForChat(long chatId)
        {
            string json = await WebsocketRequestFactory.Create(SocketEventsEnm.GET_CHAT_MESSAGES, chatId);
            await send(json);
        }

        /// <summary>
        /// The paging overload builds its payload synchronously with offset and limit.
        /// </summary>
        public async void requestMessagesForChat(long chatId, long offset, long limit)
        {
            string json = WebsocketRequestFactory.Create(SocketEventsEnm.GET_CHAT_MESSAGES, chatId, offset, limit);
            await send(json);
        }

        public async void requestMessagesForChatPeriod(long chatId)
        {
            string json = await WebsocketRequestFactory.Create(SocketEventsEnm.GET_CHAT_MESSAGES_PERIOD, chatId);
            await send(json);
        }

        /// <summary>
        /// Sends GET_CHATS_DELETED rather than GET_CHATS_PERIOD; the period request follows once
        /// the deletions reply has been processed. Exceptions are discarded without logging.
        /// </summary>
        public async void requestChatsPeriod()
        {
            try
            {
                string json = await WebsocketRequestFactory.Create(SocketEventsEnm.GET_CHATS_DELETED);
                await send(json);
            }
            catch (Exception)
            {

            }
        }

        public async void requestContacts()
        {
            string json = await WebsocketRequestFactory.Create(SocketEventsEnm.GET_USERS);
            await send(json);
        }

        /// <summary>
        /// processAnwort has no branch for GET_MITARBEITER, so its reply is only republished
        /// through WebsocketProcessMessage and is not stored here.
        /// </summary>
        public async void requestMitarbeiter()
        {
            string json = await WebsocketRequestFactory.Create(SocketEventsEnm.GET_MITARBEITER);
            await send(json);
        }

        /// <summary>
        /// The image is uploaded over REST before the request is built, and the value the upload
        /// returns goes into the CHAT_CREATE payload. Without an imagePath that value stays null.
        /// </summary>
        public async void createChat(string groupname, List<string> participants, string imagePath, long? patientId, long? ereigniszeitpunkt, string firstMessage)
        {
            string image = null;
            if (!string.IsNullOrEmpty(imagePath))
            {
                image = await uploadFile(imagePath);
            }

            try
            {
                string json = WebsocketRequestFactory.Create(SocketEventsEnm.CHAT_CREATE, groupname, participants, image, patientId, ereigniszeitpunkt, firstMessage);

                await send(json);
            }
            catch (Exception ex)
            {
                _mitaroLogger.Error(ex.Message, ex);
                // The error is only logged, since an async void caller cannot observe it.
            }
        }

        public async void deleteChat(long chatId)
        {
            String json = await WebsocketRequestFactory.Create(SocketEventsEnm.CHAT_USERS_DEL, chatId);
            await send(json);
        }

        public async void deleteMessages(long chatId)
        {
            String json = await WebsocketRequestFactory.Create(SocketEventsEnm.CHAT_MESSAGES_DEL, chatId);
            await send(json);
        }

        /// <summary>
        /// Uses the same CHAT_CREATE event as createChat, with just the other user's openId.
        /// </summary>
        public async void createEinzelchat(string userOpenId)
        {
            string json = WebsocketRequestFactory.Create(SocketEventsEnm.CHAT_CREATE, userOpenId);
            await send(json);
        }

        /// <summary>
        /// The tmpId sent here is what processGetMessages later matches to delete the local offline
        /// copy.
        /// </summary>
        public async void sendTextMessage(long chatId, string message, long timestamp, string tmpId)
        {
            String json = WebsocketRequestFactory.Create(SocketEventsEnm.MESSAGE_OUT, chatId, message, timestamp, tmpId);
            await send(json);
        }

        /// <summary>
        /// Sends several messages in one MESSAGE_OUT_LIST request that shares one timestamp.
        /// </summary>
        public async void SendTextMessages(List<MessageDto> messages, long timestamp)
        {
            String json = WebsocketRequestFactory.Create(SocketEventsEnm.MESSAGE_OUT_LIST, messages, timestamp);
            await send(json);
        }

        public async void userHasUebergabebuch()
        {
            try
            {
                String json = WebsocketRequestFactory.CreateHasUebergabebuch();
                await send(json);
            }
            catch (Exception ex)
            {
                _mitaroLogger.Error(ex.Message, ex);
            }
        }

        /// <summary>
        /// Uploads the file first, then sends a MESSAGE_OUT of type IMAGE that carries the returned
        /// reference. An empty path sends a null image.
        /// </summary>
        public async void sendFileMessage(long chatId, string message, string filePath)
        {
            string image = null;
            if (!string.IsNullOrEmpty(filePath))
            {
                image = await uploadFile(filePath);
            }
            string json = WebsocketRequestFactory.Create(SocketEventsEnm.MESSAGE_OUT, chatId, message, image, TypeEnm.IMAGE);
            await send(json);
        }

        public async void addUsers(long chatId, List<string> participants)
        {
            string json = WebsocketRequestFactory.Create(SocketEventsEnm.CHAT_USERS_ADD, chatId, participants);
            await send(json);
        }

        private async Task<string> uploadFile(string filePath)
        {
            IChatRestful chatRestful = DependencyServiceManager.DependencyService.Get<IChatRestful>();
            string image = await chatRestful.uploadFile(filePath);
            return image;
        }

        /// <summary>
        /// Does nothing when no socket exists yet or when the socket is already open. Otherwise it
        /// calls connect(), which also needs internet.
        /// </summary>
        public void reconnect()
        {
            if (websocket != null)
            {
                if (websocket.ReadyState == WebSocketSharp.WebSocketState.Open)
                {
                    return;
                }
                else
                {
                    connect();
                }
            }
        }

        /// <summary>
        /// The cookie check only decides which log line is written and does not change the path. An
        /// open socket sends data at once. Otherwise non-empty data is queued for OnOpened and a
        /// new connection attempt starts.
        /// </summary>
        public async Task reconnect(string data)
        {
            bool isCookieValid = await _authentication.ValidateAsync();
            if (!isCookieValid)
            {
                _mitaroLogger.Info("Cookie NOT valid!");
            }
            else
            {
                _mitaroLogger.Info("Cookie valid!");
            }
                if (websocket.ReadyState == WebSocketSharp.WebSocketState.Open)
            {
                websocket.Send(data);
            }
            else
            {
                if (!string.IsNullOrEmpty(data))
                {
                    _sendQueue.Add(data);
                }
                connect();
            }
        }

        /// <summary>
        /// Unpaged variant; requestClients below sends the same event with offset and limit.
        /// </summary>
        public async void RequestClients()
        {
            try
            {
                string json = await WebsocketRequestFactory.Create(SocketEventsEnm.GET_CLIENTS);
                await send(json);
            }
            catch (Exception ex)
            {
                _mitaroLogger.Error(ex.Message, ex);
            }
        }

        public async void requestClients(long offset, long limit)
        {
            try
            {
                string json = WebsocketRequestFactory.Create(SocketEventsEnm.GET_CLIENTS, offset, limit);
                await send(json);
            }
            catch (Exception ex)
            {
                _mitaroLogger.Error(ex.Message, ex);
            }
        }

        /// <summary>
        /// Sets the flag on the in-memory current user only; nothing is saved to the local store.
        /// </summary>
        private async Task processHasUebergabebuch(string json)
        {
            HasUebergabebuchDto hasUebergabebuchDto = await JsonParser.ParseHasUebergabebuchDtoAsync(json);
            _currentUserManager.CurrentUser.hasUebergabebuch = hasUebergabebuchDto.hasUebergabebuch;
        }

        public async void requestClient(long klientId)
        {
            try
            {
                string json = await WebsocketRequestFactory.Create(SocketEventsEnm.GET_CLIENT, klientId);
                await send(json);
            }
            catch (Exception ex)
            {
                _mitaroLogger.Error(ex.Message, ex);
            }
        }

        /// <summary>
        /// The image is downloaded only when the reply parses into a client. The save call runs in
        /// both cases.
        /// </summary>
        private async Task processGetClient(string json)
        {
            try
            {
                KlientDto klientDto = await JsonParser.ParseKlientDtoAsync(json);
                IChatRestful chatRestful = DependencyServiceManager.DependencyService.Get<IChatRestful>();
                if (klientDto != null)
                {
                    if (!string.IsNullOrEmpty(klientDto.image))
                    {
                        await chatRestful.downloadImage(klientDto.image, false, 200);
                    }
                }
                await _localDataManager.saveKlientDto(klientDto);
            }
            catch (Exception ex)
            {
                _mitaroLogger.Error(ex.Message, ex);
            }
        }

        public async void RequestTours()
        {
            try
            {
                string json = await WebsocketRequestFactory.Create(SocketEventsEnm.GET_TOURS);
                await send(json);
            }
            catch (Exception ex)
            {
                _mitaroLogger.Error(ex.Message, ex);
            }
        }

        /// <summary>
        /// The chat is read before MESSAGE_READ is sent, so countNewMessages is the unread count
        /// from before marking as read. Example: with 3 unread, UpdateAppBadgeCount carries 3. With
        /// 0 unread or an unknown chat, no badge message is sent.
        /// </summary>
        public async void ReadMessage(long chatId)
        {
            try
            {
                ChatDto chat = await _localDataManager.getChatById(chatId);
                string json = await WebsocketRequestFactory.Create(SocketEventsEnm.MESSAGE_READ, chatId);
                await send(json);
                if (chat != null)
                {
                    if (chat.countNewMessages > 0)
                    {
                        MessagingCenter.Send<IWebsocketManager, long>(this, "UpdateAppBadgeCount", chat.countNewMessages);
                    }
                }
            }
            catch (Exception ex)
            {
                _mitaroLogger.Error(ex.Message, ex);
            }
        }

        /// <summary>
        /// Sends the chat together with the full participant list; the server's CHAT_UPDATE reply
        /// is handled by processChatUpdate.
        /// </summary>
        public async void updateChat(ChatDto chatDto, List<UserDto> participants)
        {
            try
            {
                String json = WebsocketRequestFactory.Create(SocketEventsEnm.CHAT_UPDATE, chatDto, participants);
                await send(json);
            }
            catch (Exception ex)
            {
                _mitaroLogger.Error(ex.Message, ex);
            }
        }

        /// <summary>
        /// Sends the same GET_CHATS_DELETED request as requestChatsPeriod, so its reply also
        /// triggers the GET_CHATS_PERIOD follow-up. Unlike requestChatsPeriod, it has no exception
        /// guard.
        /// </summary>
        public async void requestDeletedChats()
        {
            string json = await WebsocketRequestFactory.Create(SocketEventsEnm.GET_CHATS_DELETED);
            await send(json);
        }

        /// <summary>
        /// Removes every chat the server lists as deleted.
        /// </summary>
        private async Task processGetChatsDeleted(string json)
        {
            List<ChatDto> chatDtos = await JsonParser.ParseChatDtosAsync(json);
            await _localDataManager.deleteChatDtos(chatDtos);
        }


        /// <summary>
        /// Returns true when the payload was handed to the socket, and also when there is no
        /// internet, in which case only a notice is shown. Returns false when logout blocks
        /// sending, when the payload was passed to reconnect, or when Send threw. processSendQueue
        /// drops an item only on a true result.
        /// </summary>
        public async Task<bool> send(string data)
        {
            // skip new message from websocket while logout is in progress
            if (One.LogoutManager.Instance.PreventWebsocketSend)
            {
                return false;
            }

            if (!CommonUtils.isInternetAvailable())
            {
                // Runs on the main thread because send is also called from socket handlers on
                // other threads.
                Device.BeginInvokeOnMainThread(() =>
                {
                    DependencyServiceManager.DependencyService.Get<IMessageBar>()?.showMessage("", "Keine Internetverbindung", MessageTypeEnm.INFO);
                });
                return true;
            }

            // The cookie check only logs; sending goes ahead either way.
            bool isCookieValid = await _authentication.ValidateAsync();
            if (!isCookieValid)
            {
                _mitaroLogger.Info("Cookie NOT valid");
            }

            // A socket that is not alive passes the payload to reconnect, which queues it and
            // connects unless the socket reports Open.
            if (!websocket.IsAlive)
            {
                await reconnect(data);
                return false;
            }

            try
            {                
                if (websocket != null)
                {
                    websocket.Send(data);
                    return true;
                }
                return false;
            }
            catch (Exception ex)
            {
                _mitaroLogger.Error(ex.Message, ex);
                return false;
            }
        }

        /// <summary>
        /// Loops exactly as many times as there were items at the start and always sends the head,
        /// removing it only on success. Example: for [a, b] where a fails twice, both iterations
        /// retry a and b stays queued in order. A queued item whose send ends in reconnect(data) is
        /// appended again while its head copy remains.
        /// </summary>
        private async Task processSendQueue()
        {
            if (_sendQueue == null || _sendQueue.Count == 0)
            {
                return;
            }
            int itemCount = _sendQueue.Count;
            for (int i = 1; i <= itemCount; i++)
            {
                bool success = await send(_sendQueue[0]);
                if (success)
                {
                    _sendQueue.RemoveAt(0);
                }
            }
        }

        /// <summary>
        /// Without internet this does nothing and raises no event, so neither OnOpened nor OnClosed
        /// runs. Otherwise the result of the attempt arrives through those handlers.
        /// </summary>
        public void connect()
        {
            if (CommonUtils.isInternetAvailable())
            {
                websocket?.Connect();
            }
        }

        /// <summary>
        /// Reflects the last open or close event, not the socket's live ReadyState.
        /// </summary>
        public bool IsConnected()
        {
            return _isConnected;
        }


    }


}
