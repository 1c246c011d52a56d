/*
 * Builds the JSON text sent over the websocket for each socket event. Each Create overload picks a
 * DTO shape from the SocketEventsEnm value and the extra arguments, fills it, and serializes it
 * with Json.NET. The period requests read the last refresh time from the local data manager, which
 * is why those overloads are async. Submitter and participant fields come from
 * CurrentUserManager's current user, and getAnwendung tags created chats and messages with the
 * running platform. For events they don't handle, the first three overloads fall back to a bare
 * envelope holding only the event name, while the rest return an empty string.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Mitaro3Toolkit;

using Xamarin.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace One
{
    /// <summary>
    /// All members are static and no fields are kept, so each call builds fresh DTOs and calls can
    /// run in any order.
    /// </summary>
    public class WebsocketRequestFactory
    {
        /// <summary>
        /// Builds requests for events that take no argument. Most of them send an empty object as
        /// data, which Json.NET writes as {}, while GET_CHATS_PERIOD builds its own DTO with a time
        /// window.
        /// </summary>
        public static async Task<string> Create(SocketEventsEnm socketEventsEnm)
        {
            // The logger is handed to the local data manager and receives any serialization error.
            IMitaroLogger mitaroLogger = DependencyServiceManager.DependencyService.Get<IMitaroLogger>();

            AntwortDto requestDto = new AntwortDto();
            requestDto.socketevent = socketEventsEnm.Name;
            // Each listed event gets an empty data object. An event that is not listed here and is
            // not GET_CHATS_PERIOD keeps whatever data AntwortDto starts with.
            if (socketEventsEnm == SocketEventsEnm.GET_CHATS)
            {
                requestDto.data = new object();
            }
            else if (socketEventsEnm == SocketEventsEnm.GET_USERS)
            {
                requestDto.data = new object();
            }
            else if (socketEventsEnm == SocketEventsEnm.GET_MITARBEITER)
            {
                requestDto.data = new object();
            }
            else if (socketEventsEnm == SocketEventsEnm.USER_HAS_UEBERGABEBUCH)
            {
                requestDto.data = new object();
            }
            else if (socketEventsEnm == SocketEventsEnm.GET_CLIENTS)
            {
                requestDto.data = new object();
            }
            else if (socketEventsEnm == SocketEventsEnm.GET_TOURS)
            {
                requestDto.data = new object();
            }
            else if (socketEventsEnm == SocketEventsEnm.MESSAGE_READ)
            {
                // MESSAGE_READ built here carries no chat id, unlike the overload that takes a
                // chatId.
                requestDto.data = new object();
            }
            else if (socketEventsEnm == SocketEventsEnm.GET_CHATS_PERIOD)
            {
                // This branch serializes its own DTO and returns from inside the branch, so the
                // requestDto built above is never sent for GET_CHATS_PERIOD.
                ILocalDataManager sqliteLocalDataManager = new SqliteLocalDataManager(mitaroLogger);

                GetChatsPeriodDto getChatsPeriodDto = new GetChatsPeriodDto();
                getChatsPeriodDto.socketevent = SocketEventsEnm.GET_CHATS_PERIOD.Name;
                getChatsPeriodDto.data = new GetChatsPeriodData();

                // Looks up the stored refresh entry under 0, the argument that the chat-message
                // period request replaces with a real chat id.
                WebservicelogDto webservicelogDto = await sqliteLocalDataManager.getWebservicelog(0);
                // With no stored entry, fromTimestamp keeps the default that GetChatsPeriodData
                // gives it, and only toTimestamp is filled from the clock.
                if (webservicelogDto == null) {
                    webservicelogDto = new WebservicelogDto();
                } else{
                    getChatsPeriodDto.data.fromTimestamp = webservicelogDto.lastRefreshDate;
                }
                // The window ends ten minutes after the current local time. For example, a call at
                // 14:00 sends the millisecond value of 14:10 as toTimestamp.
                DateTime currentDateTime = DateTime.Now.ToLocalTime();
                long toTimestamp = CommonUtils.MillisecondsFromDateTime(currentDateTime.AddMinutes(10));
                getChatsPeriodDto.data.toTimestamp = toTimestamp;

                // Serialization failures are logged and turned into an empty string instead of
                // being thrown, so callers should treat "" as "no request".
                try
                {
                    string json = JsonConvert.SerializeObject(getChatsPeriodDto);
                    return json;
                }
                catch (Exception exc)
                {
                    mitaroLogger.Error(exc.Message, exc);
                    return "";
                }
            }
            else if (socketEventsEnm == SocketEventsEnm.GET_CHATS_DELETED)
            {
                requestDto.data = new object();
            }

            // Shared path for every event except GET_CHATS_PERIOD, with the same
            // log-and-return-empty handling on failure.
            try
            {
                string json = JsonConvert.SerializeObject(requestDto);
                return json;
            }
            catch (Exception exc)
            {
                mitaroLogger.Error(exc.Message, exc);
                return "";
            }
        }

        /// <summary>
        /// Builds requests aimed at one chat, or at one client for GET_CLIENT, through the same
        /// numeric parameter. Unlike the first overload, serialization errors are not caught here
        /// and surface through the returned task.
        /// </summary>
        public static async Task<string> Create(SocketEventsEnm socketEventsEnm, long chatId)
        {
            IMitaroLogger mitaroLogger = DependencyServiceManager.DependencyService.Get<IMitaroLogger>();

            AntwortDto requestDto = new AntwortDto();
            requestDto.socketevent = socketEventsEnm.Name;

            // Offset 0 with limit long.MaxValue requests the chat's messages starting from the
            // first one, with no page-size cap.
            if (socketEventsEnm == SocketEventsEnm.GET_CHAT_MESSAGES)
            {
                GetMessagesForChatDto getMessagesForChatDto = new GetMessagesForChatDto();
                getMessagesForChatDto.socketevent = socketEventsEnm.Name;
                getMessagesForChatDto.data = new GetMessagesForChatData();
                getMessagesForChatDto.data.chatId = chatId;
                getMessagesForChatDto.data.offset = 0;
                getMessagesForChatDto.data.limit = long.MaxValue;

                return JsonConvert.SerializeObject(getMessagesForChatDto);
            }
            else if (socketEventsEnm == SocketEventsEnm.CHAT_USERS_DEL)
            {
                DeleteChatDto deleteChatDto = new DeleteChatDto();
                deleteChatDto.socketevent = socketEventsEnm.Name;
                deleteChatDto.data = new DeleteChatData();
                deleteChatDto.data.chatId = chatId;
                deleteChatDto.data.participants = new List<string>();
                // Only the current user's openId goes into participants. If CurrentUser is null,
                // this line throws.
                deleteChatDto.data.participants.Add(CurrentUserManager.Instance.CurrentUser.openId);
                return JsonConvert.SerializeObject(deleteChatDto);
            }
            else if (socketEventsEnm == SocketEventsEnm.GET_CHAT_MESSAGES_PERIOD)
            {
                ILocalDataManager sqliteLocalDataManager = new SqliteLocalDataManager(mitaroLogger);

                // The chatId doubles as the key of the stored refresh entry for this chat.
                WebservicelogDto webservicelogDto = await sqliteLocalDataManager.getWebservicelog(chatId);
                // Unlike GET_CHATS_PERIOD, a missing entry is replaced by a new WebservicelogDto,
                // and that object's lastRefreshDate is still sent as fromTimestamp below.
                if (webservicelogDto == null)
                {
                    webservicelogDto = new WebservicelogDto();

                }
                GetMessagesForChatPeriodDto getMessagesForChatPeriodDto = new GetMessagesForChatPeriodDto();
                getMessagesForChatPeriodDto.socketevent = socketEventsEnm.Name;
                getMessagesForChatPeriodDto.data = new GetMessagesForChatPeriodData();
                getMessagesForChatPeriodDto.data.chatId = chatId;
                getMessagesForChatPeriodDto.data.fromTimestamp = webservicelogDto.lastRefreshDate;
                // Uses the same ten-minutes-ahead end point as GET_CHATS_PERIOD. At 09:30 the
                // window closes at 09:40.
                DateTime currentDateTime = DateTime.Now.ToLocalTime();
                long toTimestamp = CommonUtils.MillisecondsFromDateTime(currentDateTime.AddMinutes(10));
                getMessagesForChatPeriodDto.data.toTimestamp = toTimestamp;


                return JsonConvert.SerializeObject(getMessagesForChatPeriodDto);
            }
            else if (socketEventsEnm == SocketEventsEnm.MESSAGE_READ)
            {
                // The data holds only the chatId; no message ids are included.
                MessageReadDto messageReadDto = new MessageReadDto();
                messageReadDto.socketevent = socketEventsEnm.Name;
                messageReadDto.data = new MessageReadData();
                messageReadDto.data.chatId = chatId;
                return JsonConvert.SerializeObject(messageReadDto);
            }

            else if (socketEventsEnm == SocketEventsEnm.CHAT_MESSAGES_DEL)
            {
                // Sends only the chatId, so the request names the chat but no individual messages.
                DeleteMessagesDto deleteMessagesDto = new DeleteMessagesDto();
                deleteMessagesDto.socketevent = socketEventsEnm.Name;
                deleteMessagesDto.data = new DeleteMessagesData();
                deleteMessagesDto.data.chatId = chatId;
                return JsonConvert.SerializeObject(deleteMessagesDto);
            }
            else if (socketEventsEnm == SocketEventsEnm.GET_CHAT)
            {
                GetChatDto getChatDto = new GetChatDto();
                getChatDto.socketevent = socketEventsEnm.Name;
                getChatDto.data = new GetChatData();
                getChatDto.data.chatId = chatId;
                return JsonConvert.SerializeObject(getChatDto);
            }
            else if (socketEventsEnm == SocketEventsEnm.GET_CLIENT)
            {
                GetClientDto getClientDto = new GetClientDto();
                getClientDto.socketevent = socketEventsEnm.Name;
                getClientDto.data = new GetClientData();
                // For this event the chatId parameter is written as klientId.
                getClientDto.data.klientId = chatId;
                return JsonConvert.SerializeObject(getClientDto);
            }

            // Any event not matched above is sent as the bare envelope, with only the event name
            // set.
            return JsonConvert.SerializeObject(requestDto);
        }

        /// <summary>
        /// Synchronous paged form of GET_CHAT_MESSAGES. Offset and limit are passed through
        /// unchanged, unlike the chatId-only overload that pins them to 0 and long.MaxValue.
        /// </summary>
        public static string Create(SocketEventsEnm socketEventsEnm, long chatId, long offset, long limit)
        {
            AntwortDto requestDto = new AntwortDto();
            requestDto.socketevent = socketEventsEnm.Name;

            if (socketEventsEnm == SocketEventsEnm.GET_CHAT_MESSAGES)
            {
                GetMessagesForChatDto getMessagesForChatDto = new GetMessagesForChatDto();
                getMessagesForChatDto.socketevent = socketEventsEnm.Name;
                getMessagesForChatDto.data = new GetMessagesForChatData();
                getMessagesForChatDto.data.chatId = chatId;
                getMessagesForChatDto.data.offset = offset;
                getMessagesForChatDto.data.limit = limit;
                return JsonConvert.SerializeObject(getMessagesForChatDto);
            }

            // Every other event yields the envelope with only the event name.
            return JsonConvert.SerializeObject(requestDto);
        }

        /// <summary>
        /// Builds a group chat creation request from caller-supplied values. Only CHAT_CREATE is
        /// handled; any other event returns an empty string rather than JSON.
        /// </summary>
        public static string Create(SocketEventsEnm socketEventsEnm, string groupname, List<string> participants, string imagePath, long? patientId, long? ereigniszeitpunkt, string firstMessage)
        {
            if (socketEventsEnm == SocketEventsEnm.CHAT_CREATE)
            {
                CreateChatDto createChatDto = new CreateChatDto();

                createChatDto.socketevent = socketEventsEnm.Name;

                createChatDto.data = new CreateChatData();
                createChatDto.data.name = groupname;
                // Here submitter is the current user's openId string, whereas the message requests
                // below send the whole CurrentUser object.
                createChatDto.data.submitter = CurrentUserManager.Instance.CurrentUser.openId;
                // The caller's list is stored as given. Serialization happens before returning, so
                // later changes to the list do not affect the returned JSON.
                createChatDto.data.participants = participants;
                createChatDto.data.angelegtDurch = getAnwendung();
                createChatDto.data.patientId = patientId;
                createChatDto.data.ereigniszeitpunkt = ereigniszeitpunkt;
                createChatDto.data.firstMessage = firstMessage;
                // A null or empty imagePath leaves image at the CreateChatData default instead of
                // sending an empty string.
                if (!string.IsNullOrEmpty(imagePath))
                {
                    createChatDto.data.image = imagePath;
                }
                return JsonConvert.SerializeObject(createChatDto);
            }


            return "";
        }

        /// <summary>
        /// Builds a one-to-one chat creation in which participants are the current user first and
        /// then userOpenId. Name, submitter, image and patient fields are not set.
        /// </summary>
        public static string Create(SocketEventsEnm socketEventsEnm, string userOpenId)
        {
            if (socketEventsEnm == SocketEventsEnm.CHAT_CREATE)
            {
                CreateChatDto createChatDto = new CreateChatDto();
                createChatDto.socketevent = socketEventsEnm.Name;

                createChatDto.data = new CreateChatData();

                createChatDto.data.participants = new List<string>();
                createChatDto.data.participants.Add(CurrentUserManager.Instance.CurrentUser.openId);
                createChatDto.data.participants.Add(userOpenId);
                createChatDto.data.angelegtDurch = getAnwendung();
                return JsonConvert.SerializeObject(createChatDto);
            }


            return "";
        }

        /// <summary>
        /// Builds a text message whose timestamp and tmpid come from the caller. Only MESSAGE_OUT
        /// is handled; any other event returns an empty string.
        /// </summary>
        public static string Create(SocketEventsEnm socketEventsEnm, long chatId, string message, long timestamp, string tmpid)
        {
            if (socketEventsEnm == SocketEventsEnm.MESSAGE_OUT)
            {
                MessageOutDto messageOutDto = new MessageOutDto();

                messageOutDto.socketevent = socketEventsEnm.Name;

                messageOutDto.data = new MessageOutData();
                // In this overload, status is always OPENED and type is always TEXT, whatever the
                // message content.
                messageOutDto.data.status = MessageStatusEnm.OPENED.Name;
                messageOutDto.data.chatId = chatId;
                messageOutDto.data.tmpId = tmpid;
                messageOutDto.data.timestamp = timestamp;
                messageOutDto.data.type = TypeEnm.TEXT.Name;
                messageOutDto.data.message = message;
                // The full CurrentUser object is placed here, so it is serialized as a nested
                // object rather than an id.
                messageOutDto.data.submitter = CurrentUserManager.Instance.CurrentUser;
                messageOutDto.data.angelegtDurch = getAnwendung();  ;

                // Indented formatting makes this JSON span several lines, unlike most other
                // requests built here.
                return JsonConvert.SerializeObject(messageOutDto, Newtonsoft.Json.Formatting.Indented);
            }

            return "";
        }

        /// <summary>
        /// Sends a batch of already built MessageDto objects unchanged. Only MESSAGE_OUT_LIST is
        /// handled; any other event returns an empty string.
        /// </summary>
        public static string Create(SocketEventsEnm socketEventsEnm, List<MessageDto> messages, long timestamp)
        {
            if (socketEventsEnm == SocketEventsEnm.MESSAGE_OUT_LIST)
            {

                MessageListOutDto messageListOutDto = new MessageListOutDto();

                messageListOutDto.data = new List<MessageDto>();

                // socketevent is assigned inside the loop, so it is set only when messages has at
                // least one entry. A null messages list throws here.
                foreach (MessageDto messageDto in messages)
                {
                    messageListOutDto.socketevent = socketEventsEnm.Name;
                    
                    messageListOutDto.data.Add(messageDto);
                }

                return JsonConvert.SerializeObject(messageListOutDto, Newtonsoft.Json.Formatting.Indented);
            }

            return "";
        }

        /// <summary>
        /// Builds a message whose type the caller chooses. The timestamp is read from the clock at
        /// build time, and no tmpId is set.
        /// </summary>
        public static string Create(SocketEventsEnm socketEventsEnm, long chatId, string message, string filePath, TypeEnm type)
        {
            if (socketEventsEnm == SocketEventsEnm.MESSAGE_OUT)
            {
                MessageOutDto messageOutDto = new MessageOutDto();

                messageOutDto.socketevent = socketEventsEnm.Name;

                messageOutDto.data = new MessageOutData();
                messageOutDto.data.status = MessageStatusEnm.OPENED.Name;
                messageOutDto.data.chatId = chatId;
                // The timestamp is the current local time converted by
                // CommonUtils.MillisecondsFromDateTime, the same conversion the period windows
                // use.
                messageOutDto.data.timestamp = CommonUtils.MillisecondsFromDateTime(DateTime.Now.ToLocalTime());
                messageOutDto.data.type = type.Name;
                messageOutDto.data.message = message;
                messageOutDto.data.submitter = CurrentUserManager.Instance.CurrentUser;
                messageOutDto.data.angelegtDurch = getAnwendung();

                // Only a non-empty filePath is sent as image. Otherwise the field keeps its
                // MessageOutData default.
                if (!string.IsNullOrEmpty(filePath))
                {
                    messageOutDto.data.image = filePath;
                }

                return JsonConvert.SerializeObject(messageOutDto);
            }

            return "";
        }

        /// <summary>
        /// Adds users to an existing chat. The participants list is sent as given, and any event
        /// other than CHAT_USERS_ADD returns an empty string.
        /// </summary>
        public static string Create(SocketEventsEnm socketEventsEnm, long chatId, List<string> participants)
        {
            if (socketEventsEnm == SocketEventsEnm.CHAT_USERS_ADD)
            {
                AddChatUserDto addChatUserDto = new AddChatUserDto();

                addChatUserDto.socketevent = socketEventsEnm.Name;
                addChatUserDto.data = new AddChatUserData();
                addChatUserDto.data.chatId = chatId;
                addChatUserDto.data.participants = participants;

                return JsonConvert.SerializeObject(addChatUserDto);
            }


            return "";
        }

        /// <summary>
        /// The email list is sent as given, with no filtering or deduplication in this method.
        /// </summary>
        public static string Create(SocketEventsEnm socketEventsEnm, List<string> emails)
        {
            if (socketEventsEnm == SocketEventsEnm.INVITE_USERS)
            {
                InviteUsersDto inviteUsersDto = new InviteUsersDto();

                inviteUsersDto.socketevent = socketEventsEnm.Name;
                inviteUsersDto.data = new InviteUsersData();
                inviteUsersDto.data.emails = emails;

                return JsonConvert.SerializeObject(inviteUsersDto);
            }


            return "";
        }

        /// <summary>
        /// Paged client list. The single-argument Create also handles GET_CLIENTS, but sends an
        /// empty data object without offset or limit.
        /// </summary>
        public static string Create(SocketEventsEnm socketEventsEnm, long offset, long limit)
        {
            if (socketEventsEnm == SocketEventsEnm.GET_CLIENTS)
            {
                IMitaroLogger mitaroLogger = DependencyServiceManager.DependencyService.Get<IMitaroLogger>();
                try
                {

                    GetClientsDto getClientsDto = new GetClientsDto();
                    getClientsDto.socketevent = socketEventsEnm.Name;
                    getClientsDto.data = new GetClientsData();
                    getClientsDto.data.offset = offset;
                    getClientsDto.data.limit = limit;

                    return JsonConvert.SerializeObject(getClientsDto);
                }
                catch (Exception exc)
                {
                    // A serialization failure is logged and yields an empty string, matching the
                    // first overload's handling.
                    mitaroLogger.Error(exc.Message, exc);
                    return "";
                }
            }


            return "";
        }

        /// <summary>
        /// Copies chatId, image and name from chatDto and sends participants as full UserDto
        /// objects, unlike the openId strings used when creating chats. A null chatDto throws on
        /// the first copy.
        /// </summary>
        public static string Create(SocketEventsEnm socketEventsEnm, ChatDto chatDto, List<UserDto> participants)
        {
            if (socketEventsEnm == SocketEventsEnm.CHAT_UPDATE)
            {
                ChatUpdateDto chatUpdateDto = new ChatUpdateDto();

                chatUpdateDto.socketevent = socketEventsEnm.Name;
                chatUpdateDto.data = new ChatUpdateData();
                chatUpdateDto.data.chatId = chatDto.chatId;
                chatUpdateDto.data.image = chatDto.image;
                chatUpdateDto.data.name = chatDto.name;


                chatUpdateDto.data.participants = participants;


                return JsonConvert.SerializeObject(chatUpdateDto);
            }


            return "";
        }

        /// <summary>
        /// Synchronous equivalent of Create(SocketEventsEnm.USER_HAS_UEBERGABEBUCH): it produces
        /// the same envelope with an empty data object and the same log-and-return-empty handling.
        /// </summary>
        public static string CreateHasUebergabebuch()
        {
            IMitaroLogger mitaroLogger = DependencyServiceManager.DependencyService.Get<IMitaroLogger>();

            AntwortDto requestDto = new AntwortDto();
            requestDto.socketevent = SocketEventsEnm.USER_HAS_UEBERGABEBUCH.Name;
            requestDto.data = new object();

            try
            {
                string json = JsonConvert.SerializeObject(requestDto);
                return json;
            }
            catch (Exception exc)
            {
                mitaroLogger.Error(exc.Message, exc);
                return "";
            }
        }

        /// <summary>
        /// Maps the Xamarin.Forms runtime platform name to the application tag. Any platform other
        /// than exactly "iOS" or "Android" is reported as WEB.
        /// </summary>
        public static string getAnwendung()
        {
            if(Device.RuntimePlatform == "iOS") {
                return ChatAnwendungEnm.IOS.Name;
            }else if (Device.RuntimePlatform == "Android") {
                return ChatAnwendungEnm.ANDROID.Name;
            }

            return ChatAnwendungEnm.WEB.Name;
        }
    }
}
