/*
 * Keeps one WebSocketSharp connection to the chat server. It turns app actions into JSON requests,
 * writes each server reply into the local SQLite store, and then republishes the reply through
 * Prism's event aggregator. Inbound frames go from OnMessageReceived to processAnwort, which picks
 * a process* handler by the reply's socketevent name; many handlers also download images or fetch
 * messages over the REST service, and some send follow-up requests. Outbound calls build a payload
 * with WebsocketRequestFactory and hand it to send, which queues the payload and reconnects when
 * the socket is down; OnOpened then drains that queue. connect(token, eventAggregator,
 * mitaroLogger) must run first, because it creates the socket and supplies the logger and
 * aggregator the handlers use.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Prism.Events;
using WebSocketSharp;
using Xamarin.Forms;
using System.Linq;
using Newtonsoft.Json;
using Mitaro3Toolkit;
using One.Shared;
using System.IO;

namespace One.Shared
{
    public class WebsocketManager : IWebsocketManager
    {
        /// <summary>
        /// Null until connect(token, ...) creates it; each such call builds a new socket, and
        /// connect() and reconnect() reuse whatever instance is stored here.
        /// </summary>
        private WebSocket websocket;
        /// <summary>
        /// Null after construction and set only by connect(token, ...), so the handlers and send's
        /// error path need that call first.
        /// </summary>
        private IMitaroLogger _mitaroLogger;
        private ICurrentUserManager _currentUserManager;
        /// <summary>
        /// Holds payloads that could not go out while the socket was down. reconnect(string)
        /// appends to it, and processSendQueue, run from OnOpened, sends from the front and removes
        /// an item only when send reports success.
        /// </summary>
        private List<string> _sendQueue;
        /// <summary>
        /// Set true by OnOpened and false by OnClosed, so it reflects the last socket event seen
        /// rather than the socket's ReadyState.
        /// </summary>
        private bool _isConnected;
        /// <summary>
        /// Limits the dashboard navigation and the "not reachable" notice in OnClosed to once per
        /// instance.
        /// </summary>
        private bool _isAlreadyNavigatedToDashboard;
        /// <summary>
        /// Set by OnClosed when a connection attempt fails, so the next OnOpened shows the
        /// reconnected notice and clears it.
        /// </summary>
        private bool _isServerDown;
        private IOneAuthentication _authentication;
        private IEventAggregator _eventAggregator;
        private ILocalDataManager _localDataManager;

        private string WSURL { get { return ServerManager.WSURL; } }
        private string WEBSOCKET_URL { get { return ServerManager.URL_WEBSOCKET; } }

        public WebsocketManager()
        {
            this.baseInit();
        }

        /// <summary>
        /// Resolves the singletons and services. The logger and event aggregator are not set here,
        /// and the local data manager built here is replaced in connect(token, ...) by one using
        /// the logger passed there.
        /// </summary>
        private void baseInit()
        {
            _currentUserManager = CurrentUserManager.Instance;
            _sendQueue = new List<string>();
            _isConnected = false;
            _authentication = DependencyServiceManager.DependencyService.Get<IOneAuthentication>();
            _localDataManager = new SqliteLocalDataManager(DependencyServiceManager.DependencyService.Get<IMitaroLogger>());
        }

        /// <summary>
        /// Marks the connection live and announces recovery if a failure notice was shown earlier.
        /// It then publishes a WEBSOCKET_OPENED event that carries no data, and finally sends
        /// whatever was queued while offline.
        /// </summary>
        private async void OnOpened(object sender, EventArgs e)
        {
            _mitaroLogger.Info("Websocket Opened");
            _isConnected = true;
            if (_isServerDown)
            {
                _isServerDown = false;
                DependencyServiceManager.DependencyService.Get<IMessageBar>()?.showMessage("Mit Chat-Server verbunden", "Die Chat-Funktionalität steht wieder zur Verfügung.", MessageTypeEnm.Info);
            }
            AntwortDto antwort = new AntwortDto();
            antwort.socketevent = SocketEventsEnm.WEBSOCKET_OPENED.Name;
            _eventAggregator.GetEvent<WebsocketMessages>().Publish(antwort);

            // Runs after the publish, so subscribers learn the socket is open before the queued
            // requests go out.
            await this.processSendQueue();
        }

        /// <summary>
        /// Parses the raw frame and lets processAnwort update local storage, then publishes the
        /// reply, so subscribers read data that is already saved. A null parse result is dropped
        /// without publishing, and any exception in parsing or processing is logged and the message
        /// is not published.
        /// </summary>
        private async void OnMessageReceived(object sender, MessageEventArgs e)
        {
            try
            {
                AntwortDto antwort = await JsonParser.ParseAntwortDtoAsync(e.Data);
                if (antwort == null)
                {
                    return;
                }
                await this.processAnwort(antwort);
                // GET_CHATS_DELETED replies are not published; processAnwort answers them with a
                // GET_CHATS_PERIOD request, whose reply is published instead. Replies without data
                // or with an unhandled event name still reach this publish after processAnwort
                // returns early.
                if (antwort.socketevent != SocketEventsEnm.GET_CHATS_DELETED.Name)
                {
                    _eventAggregator.GetEvent<WebsocketProcessMessage>().Publish(antwort);
                }
            }
            catch (Exception ex)
            {
                _mitaroLogger.Error(ex.Message, ex);
            }
        }

        /// <summary>
        /// Dispatches on the socketevent name and passes data on as its JSON string. A reply
        /// without data is ignored here, and a name with no branch falls through with no local
        /// change. The true for GET_CHATS and false for GET_CHATS_PERIOD are forwarded as
        /// checkDeleted to saveChatDtos.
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
                await this.processMessageIn(antwortDto.data.ToString());
            }
            else if (antwortDto.socketevent == SocketEventsEnm.CHAT_CREATE_OBSERVES.Name)
            {
                await this.processChatCreateObserves(antwortDto.data.ToString());
            }
            else if (antwortDto.socketevent == SocketEventsEnm.CHAT_USERS_DEL.Name)
            {
                await this.processChatUsersDel(antwortDto.data.ToString());
            }
            else if (antwortDto.socketevent == SocketEventsEnm.CHAT_USERS_UPDATE.Name)
            {
                await this.processChatUsersUpdate(antwortDto.data.ToString());
            }
            else if (antwortDto.socketevent == SocketEventsEnm.CHAT_UPDATE.Name)
            {
                await this.processChatUpdate(antwortDto.data.ToString());
            }
            else if (antwortDto.socketevent == SocketEventsEnm.GET_CHATS.Name)
            {
                await this.processGetChats(antwortDto.data.ToString(), true);
            }
            else if (antwortDto.socketevent == SocketEventsEnm.GET_CHATS_PERIOD.Name)
            {
                await this.processGetChatsPeriod(antwortDto.data.ToString());
            }
            else if (antwortDto.socketevent == SocketEventsEnm.GET_USERS.Name)
            {
                await this.processGetUsers(antwortDto.data.ToString());
            }
            else if (antwortDto.socketevent == SocketEventsEnm.CHAT_CREATE.Name)
            {
                await this.processChatCreate(antwortDto.data.ToString());
            }
            else if (antwortDto.socketevent == SocketEventsEnm.CHAT_MESSAGES_DEL.Name)
            {
                await this.processDeleteMessages(antwortDto.data.ToString());
            }
            else if (antwortDto.socketevent == SocketEventsEnm.CHAT_MESSAGES_UPDATE.Name)
            {
                await this.processUpdateMessages(antwortDto.data.ToString());
            }
            else if (antwortDto.socketevent == SocketEventsEnm.GET_CHAT.Name)
            {
                await this.processGetChat(antwortDto.data.ToString());
            }
            else if (antwortDto.socketevent == SocketEventsEnm.CHAT_USERS_ADD.Name)
            {
                await this.processAddUsers(antwortDto.data.ToString());
            }
            else if (antwortDto.socketevent == SocketEventsEnm.GET_CHAT_MESSAGES.Name)
            {
                await this.processGetMessages(antwortDto.data.ToString(), false);
            }
            else if (antwortDto.socketevent == SocketEventsEnm.GET_CHAT_MESSAGES_PERIOD.Name)
            {
                await this.processGetMessagesPeriod(antwortDto.data.ToString());
            }
            else if (antwortDto.socketevent == SocketEventsEnm.GET_CLIENTS.Name)
            {
                await this.processGetClients(antwortDto.data.ToString());
            }
            else if (antwortDto.socketevent == SocketEventsEnm.USER_HAS_UEBERGABEBUCH.Name)
            {
                await this.processHasUebergabebuch(antwortDto.data.ToString());
            }
            else if (antwortDto.socketevent == SocketEventsEnm.GET_CLIENT.Name)
            {
                await this.processGetClient(antwortDto.data.ToString());
            }
            else if (antwortDto.socketevent == SocketEventsEnm.GET_TOURS.Name)
            {
                await this.processGetTours(antwortDto.data.ToString());
            }
            else if (antwortDto.socketevent == SocketEventsEnm.GET_CHATS_DELETED.Name)
            {
                // Deleted chats are removed locally first and a GET_CHATS_PERIOD request follows,
                // so requestChatsPeriod and requestDeletedChats both end in a period fetch of
                // chats.
                await this.processGetChatsDeleted(antwortDto.data.ToString());
                string data = await WebsocketRequestFactory.Create(SocketEventsEnm.GET_CHATS_PERIOD);
                await this.send(data);
            }
        }

        /// <summary>
        /// Applies changed messages only when the parsed list is non-empty; a null or empty list
        /// leaves storage untouched.
        /// </summary>
        private async Task processUpdateMessages(string json)
        {
            var messageDtos = await JsonParser.ParseMessageDtosAsync(json);
            if (messageDtos != null && messageDtos.Count > 0)
            {
                await _localDataManager.updateMessagesForChat(messageDtos);
            }
        }

        /// <summary>
        /// Handles a newly created chat: it fetches the chat image, fills in the patient from the
        /// locally stored client when only patientId is set, saves the chat, then loads its
        /// messages over REST into storage. The chat is saved before the message fetch, so a
        /// failure in that fetch leaves the chat stored without messages; every failure here is
        /// logged.
        /// </summary>
        private async Task processChatCreate(string json)
        {
            try
            {
                ChatDto chatDto = await JsonParser.ParseChatDtoAsync(json);

                var chatRestful = DependencyServiceManager.DependencyService.Get<IChatRestful>();

                if (!string.IsNullOrEmpty(chatDto.image))
                {
                    await chatRestful.downloadImage(chatDto.image, false, 200);
                }

                // A patientId of 0 means no patient; otherwise the patient is looked up locally
                // only when the server did not send it.
                if(chatDto.patientId != 0 && chatDto.patient == null)
                {
                    chatDto.patient = await _localDataManager.getKlient(chatDto.patientId);
                }

                await _localDataManager.saveChatDto(chatDto);

                var messages = await chatRestful.GetNachrichtenAsync(chatDto.chatId);

                await _localDataManager.saveMessageDtos(messages, chatDto.chatId, false);
            }
            catch (Exception ex)
            {
                _mitaroLogger.Error(ex.Message, ex);
            }
        }

        /// <summary>
        /// Downloads each user's image and saves the users. It then rewrites every locally stored
        /// chat so that participants with a matching openId are replaced by the fresh UserDto, and
        /// saves every chat again whether or not a participant changed. A null list from the parser
        /// throws at the first loop and, with no catch here, is logged by OnMessageReceived.
        /// </summary>
        private async Task processGetUsers(string json)
        {
            bool isChatUpdated = false;
            List<UserDto> userDtos = await JsonParser.ParseUserDtosAsync(json);

            var chatRestful = DependencyServiceManager.DependencyService.Get<IChatRestful>();

            foreach (UserDto userDto in userDtos)
            {
                if (!string.IsNullOrEmpty(userDto.image))
                {
                    await chatRestful.downloadImage(userDto.image, false, 200);
                }
            }
            await _localDataManager.saveUserDtos(userDtos, true);

            var chats = await _localDataManager.getAllChats();
            foreach (var chat in chats)
            {
                foreach (UserDto userDto in userDtos)
                {
                    if(chat.participants.Exists(u => u.openId == userDto.openId))
                    {
                        if (!isChatUpdated)
                        {
                            isChatUpdated = true;
                        }
                        // Example: a chat with participants A and B and a reply holding a newer B
                        // overwrites index 1 in place, and A stays unchanged.
                        UserDto participant = chat.participants.FirstOrDefault(u => u.openId == userDto.openId);
                        int indexOfParticipant = chat.participants.IndexOf(participant);
                        if(indexOfParticipant != -1)
                        {
                            chat.participants[indexOfParticipant] = userDto;
                        }
                            
                    }
                }
                await _localDataManager.saveChatDto(chat);
                isChatUpdated = false;
            }
        }

        /// <summary>
        /// Returns before any work on null or empty input. Otherwise it resolves images and missing
        /// patients per chat and stores the whole list in one saveChatDtos call with the caller's
        /// checkDeleted flag.
        /// </summary>
        private async Task processGetChats(string json, bool checkDeleted)
        {
            List<ChatDto> chatDtos = await JsonParser.ParseChatDtosAsync(json);

            var chatRestful = DependencyServiceManager.DependencyService.Get<IChatRestful>();

            if (chatDtos == null || chatDtos.Count == 0)
            {
                return;
            }

            foreach (ChatDto chatDto in chatDtos)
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
        /// The period reply wraps the chat list in data next to a toTimestamp. The list goes
        /// through processGetChats without checkDeleted, and then a log timestamp 10 minutes before
        /// toTimestamp is stored under id 0.
        /// </summary>
        private async Task processGetChatsPeriod(string json)
        {
            if (string.IsNullOrEmpty(json))
            {
                return;
            }
            var antwortPeriodChatDto = await JsonParser.ParseAntwortPeriodChatsDtoAsync(json);
            if (antwortPeriodChatDto != null && antwortPeriodChatDto.data != null)
            {
                await this.processGetChats(antwortPeriodChatDto.data.ToString(), false);

                // Example: a toTimestamp of 3,600,000 ms becomes 3,000,000 ms after subtracting 10
                // minutes, and that value is written. Message periods use the chat id as key
                // instead of 0.
                var fromTimestamp = CommonUtils.DateTimeFromMilliseconds(antwortPeriodChatDto.toTimestamp);
                fromTimestamp = fromTimestamp.AddMinutes(-10);

                await _localDataManager.updateWebservicelog(0, CommonUtils.MillisecondsFromDateTime(fromTimestamp));
            }
        }

        /// <summary>
        /// Does the same image and patient enrichment as processChatCreate but fetches no messages.
        /// It has no catch, so a failure propagates to OnMessageReceived and is logged there.
        /// </summary>
        private async Task processGetChat(string json)
        {
            ChatDto chatDto = await JsonParser.ParseChatDtoAsync(json);

            var chatRestful = DependencyServiceManager.DependencyService.Get<IChatRestful>();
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
        /// deleteChat sends CHAT_USERS_DEL. When the matching reply has no error flag, the chat is
        /// also removed from local storage; failures here are only logged and never published.
        /// </summary>
        private async Task processChatUsersDel(string json)
        {
            try
            {
                ActionAntwortDto actionAntwortDto = JsonConvert.DeserializeObject<ActionAntwortDto>(json);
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
        /// Saves the updated users, then looks for a one-to-one chat (gruppenChat false) containing
        /// one of them other than the current user. It copies that user's image and formatted name
        /// onto the chat and saves it. The method returns after the first such chat, so at most one
        /// chat changes per reply.
        /// </summary>
        private async Task processChatUsersUpdate(string json)
        {
            try
            {
                List<UserDto> userDtos = await JsonParser.ParseUserDtosAsync(json);
                if (userDtos != null && userDtos.Count > 0)
                {
                    await _localDataManager.saveUserDtos(userDtos, false);

                    var chats = await _localDataManager.getAllChats();
                    foreach (var chat in chats)
                    {
                        if (!chat.gruppenChat)
                        {
                            foreach (var user in userDtos)
                            {
                                if (user.openId != _currentUserManager.CurrentUser.openId && chat.participants.Exists(u => u.openId == user.openId))
                                {
                                    await DependencyServiceManager.DependencyService.Get<IChatRestful>().downloadImage(user.image, false, 200);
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
        /// A reply with its error flag set is logged with its message. Otherwise the chat is
        /// deleted locally when the current user is no longer among its participants, and saved
        /// when they are.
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
                if(updateChatDto.chatDto == null)
                {
                    return;
                }

                // Example: participants with openIds X and Y while the current user is Z give
                // null, so the chat is deleted. A match whose openId is empty is treated the same
                // way.
                var currentUserInChat = updateChatDto.chatDto.participants.Where(u => u.openId == _currentUserManager.CurrentUser.openId).FirstOrDefault();

                if (currentUserInChat == null || string.IsNullOrEmpty(currentUserInChat.openId))
                {
                    await _localDataManager.deleteChat(updateChatDto.chatDto.chatId);
                }
                else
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
        /// Works like processChatCreate, except that the patient is not resolved and there is no
        /// catch, so failures end up in OnMessageReceived's log.
        /// </summary>
        private async Task processChatCreateObserves(string json)
        {
            ChatDto chatDto = await JsonParser.ParseChatDtoAsync(json);

            var chatRestful = DependencyServiceManager.DependencyService.Get<IChatRestful>();
            if (!string.IsNullOrEmpty(chatDto.image))
            {
                await chatRestful.downloadImage(chatDto.image, false, 200);
            }

            await _localDataManager.saveChatDto(chatDto);

            var messages = await chatRestful.GetNachrichtenAsync(chatDto.chatId);

            await _localDataManager.saveMessageDtos(messages, chatDto.chatId, false);
        }

        /// <summary>
        /// Stores one incoming message and then asks the server for its chat, so the stored chat is
        /// refreshed too.
        /// </summary>
        private async Task processMessageIn(string json)
        {
            try
            {
                MessageDto messageDto = await JsonParser.ParseMessageDtoAsync(json);

                var chatRestful = DependencyServiceManager.DependencyService.Get<IChatRestful>();

                // The image is downloaded only when no file with the same name exists in the
                // documents folder. A download failure is logged and the message is still saved.
                if (!string.IsNullOrEmpty(messageDto.image))
                {
                    if (!CommonUtils.FileExists(Path.Combine(CommonUtils.getDocumentsPath(), Path.GetFileName(messageDto.image))))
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

                // requestChat is async void and not awaited, so processing continues once the
                // request has started; messages whose text contains the phrase checked here do not
                // trigger it. A null message text throws after the message is saved and is logged
                // by the outer catch.
                if (!messageDto.message.Contains("hat die Gruppe verlassen"))
                {
                    this.requestChat(messageDto.chatId);
                }

            }
            catch (Exception ex)
            {
                _mitaroLogger.Error(ex.Message, ex);
            }
        }

        /// <summary>
        /// On success this clears the chat's local messages and requests the chat again. On error
        /// it publishes the server's message as an Exception on WebsocketErrorMessage, the same
        /// event OnError uses for socket errors.
        /// </summary>
        private async Task processDeleteMessages(string json)
        {
            ActionAntwortDto actionAntwortDto = await JsonParser.ParseActionAntwortDtoAsync(json);
            if (!actionAntwortDto.error)
            {
                await _localDataManager.deleteMessagesForChat(actionAntwortDto.chatId);
                this.requestChat(actionAntwortDto.chatId);
            }
            else
            {
                _eventAggregator.GetEvent<WebsocketErrorMessage>().Publish(new Exception(actionAntwortDto.message));
            }
        }

        /// <summary>
        /// A successful reply needs no local change here; only an error reply is published.
        /// </summary>
        private async Task processAddUsers(string json)
        {
            try
            {
                ActionAntwortDto actionAntwort = await JsonParser.ParseActionAntwortDtoAsync(json);
                if (actionAntwort.error)
                {
                    _eventAggregator.GetEvent<WebsocketErrorMessage>().Publish(new Exception(actionAntwort.message));
                }
            }
            catch (Exception ex)
            {
                _mitaroLogger.Error(ex.Message, ex);
            }
        }

        /// <summary>
        /// Drops any offline copy whose tmpId comes back in the list, then saves the whole batch
        /// under the chatId of its first message, so one reply is stored as belonging to a single
        /// chat.
        /// </summary>
        private async Task processGetMessages(string json, bool checkDeleted)
        {
            var messageDtos = await JsonParser.ParseMessageDtosAsync(json);

            var chatRestful = DependencyServiceManager.DependencyService.Get<IChatRestful>();

            if (messageDtos == null || messageDtos.Count == 0)
            {
                return;
            }

            foreach (MessageDto messageDto in messageDtos)
            {
                if (!string.IsNullOrEmpty(messageDto.tmpId))
                {
                    await _localDataManager.DeleteOfflineMessageByTmpId(messageDto.tmpId);
                }
            }
            await _localDataManager.saveMessageDtos(messageDtos, messageDtos.ElementAt(0).chatId, checkDeleted);
        }

        /// <summary>
        /// Passes the wrapped list to processGetMessages, which saves it. For a non-empty list it
        /// then records toTimestamp minus 10 minutes under the first message's chatId. Example: a
        /// toTimestamp of 7,200,000 ms is stored as 6,600,000 ms for that chat.
        /// </summary>
        private async Task processGetMessagesPeriod(string json)
        {
            var antwortPeriodMessagesDto = await JsonParser.ParseAntwortPeriodMessagesDtoAsync(json);
            if (antwortPeriodMessagesDto != null && antwortPeriodMessagesDto.data != null)
            {
                var messages = await JsonParser.ParseMessageDtosAsync(antwortPeriodMessagesDto.data.ToString());

                await this.processGetMessages(antwortPeriodMessagesDto.data.ToString(), false);

                if (messages != null && messages.Count != 0)
                {
                    foreach (MessageDto messageDto in messages)
                    {
                        if (!string.IsNullOrEmpty(messageDto.tmpId))
                        {
                            await _localDataManager.DeleteOfflineMessageByTmpId(messageDto.tmpId);
                        }
                    }

                    var fromTimestamp = CommonUtils.DateTimeFromMilliseconds(antwortPeriodMessagesDto.toTimestamp);
                    fromTimestamp = fromTimestamp.AddMinutes(-10);

                    await _localDataManager.updateWebservicelog(messages.ElementAt(0).chatId, CommonUtils.MillisecondsFromDateTime(fromTimestamp));
                }
            }
        }

        /// <summary>
        /// Downloads each client image first, then saves the list in one call. A null or empty list
        /// is skipped, and errors are logged.
        /// </summary>
        private async Task processGetClients(string json)
        {
            try
            {
                List<KlientDto> klienten = await JsonParser.ParseKlientDtosAsync(json);
                var chatRestful = DependencyServiceManager.DependencyService.Get<IChatRestful>();
                if (klienten != null && klienten.Count > 0)
                {
                    foreach(KlientDto klientDto in klienten)
                    {
                        if (!string.IsNullOrEmpty(klientDto.image))
                        {
                            await chatRestful.downloadImage(klientDto.image, false, 200);
                        }
                    }
                    await _localDataManager.saveKlientDtos(klienten);
                }
            }
            catch (Exception ex)
            {
                _mitaroLogger.Error(ex.Message, ex);
            }
        }

        /// <summary>
        /// Flattens the three day lists of the tour view into one list. Each tour is tagged with
        /// its day name and the current UTC ticks as lastRefresh, and the list is saved with one
        /// SaveTourDtos call only when it holds at least one tour. A missing day list is skipped.
        /// </summary>
        private async Task processGetTours(string json)
        {
            try
            {
                var tourenansichtDto = await JsonParser.ParseTourenansichtDtoAsync(json);

                List<TourDto> tours = new List<TourDto>();
                if(tourenansichtDto != null)
                {
                    if(tourenansichtDto.today != null)
                    {
                        foreach(TourDto tourDto in tourenansichtDto.today)
                        {
                            TourDto tour = tourDto;
                            tour.day = "today";
                            // Ticks count 100-nanosecond units, unlike the millisecond values used
                            // for the log timestamps above.
                            tour.lastRefresh = DateTime.UtcNow.Ticks;
                            tours.Add(tour);
                        }
                    }

                    if (tourenansichtDto.tomorrow != null)
                    {
                        foreach (TourDto tourDto in tourenansichtDto.tomorrow)
                        {
                            TourDto tour = tourDto;
                            tour.day = "tomorrow";
                            tour.lastRefresh = DateTime.UtcNow.Ticks;
                            tours.Add(tour);
                        }
                    }

                    if (tourenansichtDto.dayAfterTomorrow != null)
                    {
                        foreach (TourDto tourDto in tourenansichtDto.dayAfterTomorrow)
                        {
                            TourDto tour = tourDto;
                            tour.day = "dayAfterTomorrow";
                            tour.lastRefresh = DateTime.UtcNow.Ticks;
                            tours.Add(tour);
                        }
                    }

                    if(tours.Count > 0)
                    {
                        await _localDataManager.SaveTourDtos(tours, true);
                    }
                }
            }
            catch (Exception ex)
            {
                _mitaroLogger.Error(ex.Message, ex);
            }
        }

        /// <summary>
        /// Logs the socket's exception and forwards it to WebsocketErrorMessage subscribers; this
        /// handler starts no reconnect.
        /// </summary>
        private void OnError(object sender, WebSocketSharp.ErrorEventArgs e)
        {
            this._mitaroLogger.Error(e.Message, e.Exception);
            _eventAggregator.GetEvent<WebsocketErrorMessage>().Publish(e.Exception);
        }

        /// <summary>
        /// When a close arrives while _isConnected is already false, the first time only, it warns
        /// the user, asks the UI through MessagingCenter to go to the dashboard and marks the
        /// server down. Every unclean close schedules reconnect(null) after 10 seconds; null queues
        /// nothing, so that call just logs the cookie check and calls connect.
        /// </summary>
        private void OnClosed(object sender, CloseEventArgs e)
        {
            if (!_isConnected && !_isAlreadyNavigatedToDashboard)
            {
                DependencyServiceManager.DependencyService.Get<IMessageBar>()?.showMessage("Chat-Server nicht erreichbar", "Die Chat-Funktionalität ist momentan eingeschränkt.", MessageTypeEnm.Info);
                MessagingCenter.Send<IWebsocketManager>(this, "NavigateToDashboard");
                _isAlreadyNavigatedToDashboard = true;
                _isServerDown = true;
            }
            _isConnected = false;
            _mitaroLogger.Info("Websocket Closed " + e.Reason + " WasClean: " + e.WasClean);
            if (!e.WasClean)
            {
                // Task.Delay lets the close handler return at once, and the reconnect runs in a
                // continuation 10,000 ms later.
                Task.Delay(10000).ContinueWith(async t => await this.reconnect(null));
            }
        }

        /// <summary>
        /// Builds a new socket for WEBSOCKET_URL with the anwendung and access_token cookies, wires
        /// the four handlers and stores the aggregator and logger, then calls connect(). Calling it
        /// again creates another socket and replaces the stored one.
        /// </summary>
        public async void connect(string token, IEventAggregator eventAggregator, IMitaroLogger mitaroLogger)
        {
            this.websocket = new WebSocket(WEBSOCKET_URL);
            this.websocket.SetCookie(new WebSocketSharp.Net.Cookie("anwendung", "mobile"));
            this.websocket.SetCookie(new WebSocketSharp.Net.Cookie("access_token", token));
            this.websocket.OnOpen += this.OnOpened;
            this.websocket.OnMessage += this.OnMessageReceived;
            this.websocket.OnError += this.OnError;
            this.websocket.OnClose += this.OnClosed;

            this._eventAggregator = eventAggregator;
            _mitaroLogger = mitaroLogger;
            // Replaces the store built in baseInit with one that logs through the logger given
            // here.
            _localDataManager = new SqliteLocalDataManager(_mitaroLogger);

            // Runs after the fields are set, so handlers that fire during Connect can log and
            // publish.
            this.connect();
        }

        /// <summary>
        /// A close that finishes cleanly does not trigger the delayed reconnect in OnClosed.
        /// </summary>
        public void close()
        {
            this.websocket.Close();
        }

        public async void requestChats()
        {
            // The reply is handled by processGetChats with checkDeleted set to true.
            string data = await WebsocketRequestFactory.Create(SocketEventsEnm.GET_CHATS);
            await this.send(data);
        }

        public async void requestChat(long chatId)
        {
            string data = await WebsocketRequestFactory.Create(SocketEventsEnm.GET_CHAT, chatId);
            await this.send(data);
        }

        public async void requestMessagesForChat(long chatId)
        {
            string data = await WebsocketRequestFactory.Create(SocketEventsEnm.GET_CHAT_MESSAGES, chatId);
            await this.send(data);
        }

        /// <summary>
        /// Paged variant: offset and limit go into the GET_CHAT_MESSAGES request, and the reply
        /// takes the same processGetMessages path.
        /// </summary>
        public async void requestMessagesForChat(long chatId, long offset, long limit)
        {
            await this.send(WebsocketRequestFactory.Create(SocketEventsEnm.GET_CHAT_MESSAGES, chatId, offset, limit));
        }

        public async void requestMessagesForChatPeriod(long chatId)
        {
            // The reply is handled by processGetMessagesPeriod, which also stores the period
            // timestamp for this chat.
            string data = await WebsocketRequestFactory.Create(SocketEventsEnm.GET_CHAT_MESSAGES_PERIOD, chatId);
            await this.send(data);
        }

        /// <summary>
        /// Sends GET_CHATS_DELETED rather than GET_CHATS_PERIOD directly. processAnwort answers
        /// that reply with a GET_CHATS_PERIOD request, so deleted chats are removed before the
        /// period update is fetched. Any exception is swallowed without logging.
        /// </summary>
        public async void requestChatsPeriod()
        {
            try
            {
                string data = await WebsocketRequestFactory.Create(SocketEventsEnm.GET_CHATS_DELETED);
                await this.send(data);
            }
            catch (Exception)
            {

            }
            
        }

        public async void requestContacts()
        {
            // The reply goes to processGetUsers, which refreshes participants in every stored
            // chat.
            string data = await WebsocketRequestFactory.Create(SocketEventsEnm.GET_USERS);
            await this.send(data);
        }

        public async void requestMitarbeiter()
        {
            // processAnwort has no branch for GET_MITARBEITER, so its reply is only published to
            // WebsocketProcessMessage subscribers.
            string data = await WebsocketRequestFactory.Create(SocketEventsEnm.GET_MITARBEITER);
            await this.send(data);
        }

        /// <summary>
        /// The image is uploaded before the request is built. An upload failure is outside the try
        /// block, and since this method is async void, such an exception is raised on the caller's
        /// synchronization context. Failures to build or send the request are logged.
        /// </summary>
        public async void createChat(string groupname, List<string> participants, string imagePath, long? patientId, long? ereigniszeitpunkt, string firstMessage)
        {
            string uploadedImpagePath = null;
            if (!string.IsNullOrEmpty(imagePath))
            {
                uploadedImpagePath = await this.uploadFile(imagePath);
            }
            try
            {
                // uploadedImpagePath stays null when no image path was given.
                string data = WebsocketRequestFactory.Create(SocketEventsEnm.CHAT_CREATE, groupname, participants, uploadedImpagePath, patientId, ereigniszeitpunkt, firstMessage);
                await this.send(data);
            }
            catch(Exception ex)
            {
                _mitaroLogger.Error(ex.Message, ex);
            }
        }

        public async void deleteChat(long chatId)
        {
            // The local chat is removed only when the reply reaches processChatUsersDel without an
            // error.
            string data = await WebsocketRequestFactory.Create(SocketEventsEnm.CHAT_USERS_DEL, chatId);
            await this.send(data);
        }

        public async void deleteMessages(long chatId)
        {
            // Local messages are cleared only when the CHAT_MESSAGES_DEL reply comes back without
            // an error.
            string data = await WebsocketRequestFactory.Create(SocketEventsEnm.CHAT_MESSAGES_DEL, chatId);
            await this.send(data);
        }

        public async void createEinzelchat(string userOpenId)
        {
            // Uses the same CHAT_CREATE event as createChat, with only the other user's openId.
            await this.send(WebsocketRequestFactory.Create(SocketEventsEnm.CHAT_CREATE, userOpenId));
        }

        public async void sendTextMessage(long chatId, string message, long timestamp, string tmpId)
        {
            // processGetMessages deletes any offline message whose tmpId comes back in a message
            // list, so the tmpId passed here links the two.
            await this.send(WebsocketRequestFactory.Create(SocketEventsEnm.MESSAGE_OUT, chatId, message, timestamp, tmpId));
        }

        public async void SendTextMessages(List<MessageDto> messages, long timestamp)
        {
            // Sends several messages in one MESSAGE_OUT_LIST request that shares one timestamp.
            await this.send(WebsocketRequestFactory.Create(SocketEventsEnm.MESSAGE_OUT_LIST, messages, timestamp));
        }

        public async void userHasUebergabebuch()
        {
            try
            {
                // The reply sets hasUebergabebuch on the current user in processHasUebergabebuch.
                await this.send(WebsocketRequestFactory.CreateHasUebergabebuch());
            }
            catch(Exception ex)
            {
                _mitaroLogger.Error(ex.Message, ex);
            }
        }

        /// <summary>
        /// Uploads the file over REST first and sends the returned path as an IMAGE message; with
        /// no file the path is null. An upload failure is not caught here.
        /// </summary>
        public async void sendFileMessage(long chatId, string message, string filePath)
        {
            string uploadedImagePath = null;
            if (!string.IsNullOrEmpty(filePath))
            {
                uploadedImagePath = await this.uploadFile(filePath);
            }
            await this.send(WebsocketRequestFactory.Create(SocketEventsEnm.MESSAGE_OUT, chatId, message, uploadedImagePath, TypeEnm.IMAGE));
        }

        public async void addUsers(long chatId, List<string> participants)
        {
            // Only an error reply has any effect, through processAddUsers.
            await this.send(WebsocketRequestFactory.Create(SocketEventsEnm.CHAT_USERS_ADD, chatId, participants));
        }

        /// <summary>
        /// Resolves the REST service at call time and returns the path its upload reports.
        /// </summary>
        private async Task<string> uploadFile(string filePath)
        {
            return await DependencyServiceManager.DependencyService.Get<IChatRestful>().uploadFile(filePath);
        }

        /// <summary>
        /// Does nothing before connect(token, ...) has created a socket or while the socket is
        /// open. Otherwise it retries through connect(), which itself needs internet.
        /// </summary>
        public void reconnect()
        {
            if (this.websocket == null)
            {
                return;
            }
            if (this.websocket.ReadyState == WebSocketState.Open)
            {
                return;
            }

            this.connect();
        }

        /// <summary>
        /// Called by send when the socket is not alive and by OnClosed's delayed retry. The
        /// authentication check only logs its result and never stops the reconnect. When the socket
        /// is open the data goes out directly, skipping send's checks; otherwise non-empty data is
        /// queued and connect() is called, and OnOpened drains the queue later.
        /// </summary>
        public async Task reconnect(string data)
        {
            if (!await _authentication.ValidateAsync())
            {
                _mitaroLogger.Info("Cookie NOT valid!");
            }
            else
            {
                _mitaroLogger.Info("Cookie valid!");
            }

            if (this.websocket.ReadyState == WebSocketState.Open)
            {
                this.websocket.Send(data);
                return;
            }

            if (!string.IsNullOrEmpty(data))
            {
                this._sendQueue.Add(data);
            }

            this.connect();
        }

        public async void RequestClients()
        {
            // The reply goes to processGetClients, which saves the list.
            try
            {
                string data = await WebsocketRequestFactory.Create(SocketEventsEnm.GET_CLIENTS);
                await this.send(data);
            }
            catch (Exception ex)
            {
                _mitaroLogger.Error(ex.Message, ex);
            }
        }

        public async void requestClients(long offset, long limit)
        {
            // Paged variant with offset and limit; the reply takes the same processGetClients
            // path.
            try
            {
                await this.send(WebsocketRequestFactory.Create(SocketEventsEnm.GET_CLIENTS, offset, limit));
            }
            catch (Exception ex)
            {
                _mitaroLogger.Error(ex.Message, ex);
            }
        }

        private async Task processHasUebergabebuch(string json)
        {
            // A null parse result throws on the next line and is logged by OnMessageReceived.
            HasUebergabebuchDto hasUebergabebuchDto = await JsonParser.ParseHasUebergabebuchDtoAsync(json);
            _currentUserManager.CurrentUser.hasUebergabebuch = hasUebergabebuchDto.hasUebergabebuch;
        }

        public async void requestClient(long klientId)
        {
            // The reply goes to processGetClient.
            try
            {
                string data = await WebsocketRequestFactory.Create(SocketEventsEnm.GET_CLIENT, klientId);
                await this.send(data);
            }
            catch (Exception ex)
            {
                _mitaroLogger.Error(ex.Message, ex);
            }
        }

        private async Task processGetClient(string json)
        {
            try
            {
                KlientDto klientDto = await JsonParser.ParseKlientDtoAsync(json);
                var chatRestful = DependencyServiceManager.DependencyService.Get<IChatRestful>();
                // A null klientDto skips the image download but is still passed to saveKlientDto.
                if (klientDto != null && !string.IsNullOrEmpty(klientDto.image))
                {
                    await chatRestful.downloadImage(klientDto.image, false, 200);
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
            // The reply goes to processGetTours.
            try
            {
                string data = await WebsocketRequestFactory.Create(SocketEventsEnm.GET_TOURS);
                await this.send(data);
            }
            catch (Exception ex)
            {
                _mitaroLogger.Error(ex.Message, ex);
            }
        }

        /// <summary>
        /// Reads the chat before sending MESSAGE_READ, so countNewMessages still holds the unread
        /// count. When that count is above 0 it goes out through MessagingCenter as
        /// UpdateAppBadgeCount. Example: 3 unread sends 3, and 0 sends nothing.
        /// </summary>
        public async void ReadMessage(long chatId)
        {
            try
            {
                ChatDto chatDto = await _localDataManager.getChatById(chatId);
                string data = await WebsocketRequestFactory.Create(SocketEventsEnm.MESSAGE_READ, chatId);
                await this.send(data);

                if(chatDto != null)
                {
                    if (chatDto.countNewMessages > 0)
                    {
                        MessagingCenter.Send<IWebsocketManager, long>(this, "UpdateAppBadgeCount", chatDto.countNewMessages);
                    }
                }
            }
            catch (Exception ex)
            {
                _mitaroLogger.Error(ex.Message, ex);
            }
        }

        public async void updateChat(ChatDto chatDto, List<UserDto> participants)
        {
            try
            {
                // The reply is handled by processChatUpdate, which deletes the chat locally if the
                // current user is no longer a participant.
                await this.send(WebsocketRequestFactory.Create(SocketEventsEnm.CHAT_UPDATE, chatDto, participants));
            }
            catch (Exception ex)
            {
                _mitaroLogger.Error(ex.Message, ex);
            }
        }

        /// <summary>
        /// Sends the same request as requestChatsPeriod but without its try/catch; the reply also
        /// leads on to GET_CHATS_PERIOD.
        /// </summary>
        public async void requestDeletedChats()
        {
            string data = await WebsocketRequestFactory.Create(SocketEventsEnm.GET_CHATS_DELETED);
            await this.send(data);
        }

        /// <summary>
        /// Removes from local storage every chat listed in the reply.
        /// </summary>
        private async Task processGetChatsDeleted(string json)
        {
            List<ChatDto> chatDtos = await JsonParser.ParseChatDtosAsync(json);
            await _localDataManager.deleteChatDtos(chatDtos);
        }

        /// <summary>
        /// Returns false when logout blocks sending, when the socket is not alive (the data is then
        /// queued by reconnect) or when sending throws. With no internet it shows a notice on the
        /// main thread and returns true without sending, so processSendQueue removes such an item
        /// as if it had been sent.
        /// </summary>
        public async Task<bool> send(string data)
        {
            if (LogoutManager.Instance.PreventWebsocketSend == true)
            {
                return false;
            }
            if (!CommonUtils.isInternetAvailable())
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    DependencyServiceManager.DependencyService.Get<IMessageBar>()?.showMessage("", "Keine Internetverbindung", MessageTypeEnm.Info);
                });
                return true;
            }

            // websocket is read here before the null check below, so connect(token, ...) must have
            // run first.
            if (!this.websocket.IsAlive)
            {
                await this.reconnect(data);
                return false;
            }

            try
            {
                if (this.websocket != null)
                {
                    this.websocket.Send(data);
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
        /// Captures the count first, then makes that many attempts at the head item, removing it
        /// after each success. Example: with 3 items that all send, items 1, 2 and 3 go out in
        /// order. If the first send fails, the head stays in place, the next pass tries it again,
        /// and later items wait.
        /// </summary>
        private async Task processSendQueue()
        {
            if (this._sendQueue == null || this._sendQueue.Count == 0)
            {
                return;
            }
            int itemCount = this._sendQueue.Count;
            for (int index = 1; index <= itemCount; index++)
            {
                bool isSuccessfull = await this.send(this._sendQueue[0]);
                if (isSuccessfull)
                {
                    this._sendQueue.RemoveAt(0);
                }
            }
        }

        /// <summary>
        /// Tries to connect only when the device reports internet, and does nothing while no socket
        /// exists. WebSocketSharp's Connect blocks the calling thread until the handshake succeeds
        /// or fails.
        /// </summary>
        public void connect()
        {
            if (CommonUtils.isInternetAvailable())
            {
                this.websocket?.Connect();
            }
        }

        public bool IsConnected()
        {
            // Returns the flag kept by OnOpened and OnClosed.
            return _isConnected;
        }
    }
}
