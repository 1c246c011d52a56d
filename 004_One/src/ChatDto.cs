/*
 * Converts records between the app's local SQLite row classes and the DTOs used elsewhere. The
 * *Table classes define the stored columns. SqliteDtoFactory turns rows into DTOs, and
 * SqliteEntityFactory turns DTOs back into rows. Nested objects are kept as JSON text columns:
 * Json.NET serializes them on the way in and deserializes them on the way out. Every Create
 * overload returns a new, empty object for null input. Converting chat, user and message rows also
 * reads shared singletons (UserinfoManager, CurrentUserManager, ChatManager), so their state
 * affects the resulting DTOs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mitaro3Toolkit;
using Newtonsoft.Json;
using One.Shared;
using SQLite;

namespace One
{
    /// <summary>
    /// Client row keyed by klientId; SqliteDtoFactory and SqliteEntityFactory map klientId to and
    /// from KlientDto.id.
    /// </summary>
    [Table("Klient")]
    public class KlientTable
    {
        [PrimaryKey]
        public long klientId { get; set; }

        public string vorname { get; set; }

        public string nachname { get; set; }

        public string image { get; set; }

        /// <summary>
        /// Ignored by SQLite, so it is computed on each read. Interpolation turns a null part into
        /// empty text, so a null vorname still yields a leading space before nachname.
        /// </summary>
        [Ignore]
        public string formattedName => $"{vorname} {nachname}";

    }


    /// <summary>
    /// Message row keyed by the string TmpId instead of a server message id, so each stored row
    /// needs a distinct TmpId. Submitter holds a UserDto serialized as JSON.
    /// </summary>
    [Table("OfflineMessage")]
    public class OfflineMessageTable
    {

        [PrimaryKey]
        public string TmpId { get; set; }

        /// <summary>
        /// Indexed so that rows can be looked up by chat.
        /// </summary>
        [Indexed]
        public long ChatId { get; set; }

        public long Timestamp { get; set; }

        public string Message { get; set; }

        public string Type { get; set; }

        public string Submitter { get; set; }

        public string Status { get; set; }

    }

    /// <summary>
    /// The chats column holds the tour's whole ChatDto list as one JSON string, written by
    /// SqliteEntityFactory.Create(TourDto) and read back through CreateChatDtos.
    /// </summary>
    [Table("Tour")]
    public class TourTable
    {
        [PrimaryKey]
        public long tourId { get; set; }

        public string bezeichnung { get; set; }

        public string kuerzel { get; set; }

        public string chats { get; set; }

        public string day { get; set; }
        
        public long lastRefresh { get; set; }
    }

    /// <summary>
    /// Chat row. The creator, participants and patient columns hold JSON. formattedPatientName and
    /// dateForSort are derived when SqliteEntityFactory.Create(ChatDto) writes the row.
    /// </summary>
    [Table("Chat")]
    public class ChatTable
    {
        [PrimaryKey]
        public long chatId { get; set; }

        public string name { get; set; }

        public string image { get; set; }

        public string creator { get; set; }

        public long createdAt { get; set; }

        public string participants { get; set; }

        public string lastMessage { get; set; }

        public long lastActivity { get; set; }

        public string status { get; set; }

        public long countNewMessages { get; set; }

        public bool gruppenChat { get; set; }

        public long patientId { get; set; }

        public string patient { get; set; }

        public string formattedPatientName { get; set; }

        public long? ereigniszeitpunkt { get; set; }

        public long countMessages { get; set; }

        /// <summary>
        /// Set to lastActivity, or to long.MaxValue when lastActivity is 0, so a chat with no
        /// activity sorts past every real activity value. SqliteDtoFactory.Create(ChatTable) does
        /// not copy it back.
        /// </summary>
        public long dateForSort { get; set; }
        
        [Ignore]
        public string formattedCreatedAt => CommonUtils.DateTimeFromMilliseconds(createdAt).ToString("dd.MM.yyyy HH:mm");

        /// <summary>
        /// Returns an empty string when lastActivity is 0 or negative, so a chat without activity
        /// shows no date instead of a converted zero.
        /// </summary>
        [Ignore]
        public string formattedLastActivity => lastActivity > 0
            ? CommonUtils.DateTimeFromMilliseconds(lastActivity).ToString("dd.MM.yyyy HH:mm")
            : "";
    }

    /// <summary>
    /// Message row; submitter holds a UserDto as JSON, and chatId is indexed for per-chat lookups.
    /// </summary>
    [Table("Message")]
    public class MessageTable
    {
        [PrimaryKey]
        public long messageId { get; set; }

        public string status { get; set; }

        [Indexed]
        public long chatId { get; set; }

        public long timestamp { get; set; }

        public string type { get; set; }

        public string message { get; set; }

        public string submitter { get; set; }

        public string image { get; set; }

        public string images { get; set; }

        public string src { get; set; }

        [Ignore]
        public string formattedTimestamp => CommonUtils.DateTimeFromMilliseconds(timestamp).ToString("dd.MM.yyyy HH:mm");
        
        /// <summary>
        /// Parsed from the type string on every access; Create(MessageTable, MessageTable) uses it
        /// to detect a SYSTEM vorgaenger.
        /// </summary>
        [Ignore]
        public TypeEnm enumType => TypeEnm.FromString(type);

        /// <summary>
        /// Minute-precision timestamp, a colon, then the message text.
        /// </summary>
        [Ignore]
        public string formattedMessage => $"{formattedTimestamp}: {message}";
    }

    /// <summary>
    /// User row keyed by openId. The group and organisation columns hold JSON.
    /// </summary>
    [Table("User")]
    public class UserTable
    {
        [PrimaryKey]
        public string openId { get; set; }

        public string firstName { get; set; }

        public string lastName { get; set; }

        public string name { get; set; }

        public string position { get; set; }

        public string phone { get; set; }

        public string fax { get; set; }

        public string image { get; set; }

        public string mobile { get; set; }

        public string currentpassword { get; set; }

        public string password { get; set; }

        public string mail { get; set; }

        public bool? disabled { get; set; }

        public string street { get; set; }

        public string zipcode { get; set; }

        public string city { get; set; }

        public string group { get; set; }

        public string organisation { get; set; }

        public string status { get; set; }

        public bool admin { get; set; }

        public long? lastMessageReadAt { get; set; }

        /// <summary>
        /// Ignored by SQLite, so it is never persisted and is false on every loaded row.
        /// </summary>
        [Ignore]
        public bool isSelected { get; set; }
    }

    /// <summary>
    /// Formatted with seconds, unlike the minute-precision dates on the other rows.
    /// </summary>
    [Table("Webservicelog")]
    public class WebservicelogTable
    {
        [PrimaryKey]
        public long logid { get; set; }
        public long lastRefreshDate { get; set; }
        [Ignore]
        public string formattedLastRefreshDate => CommonUtils.DateTimeFromMilliseconds(lastRefreshDate).ToString("dd.MM.yyyy HH:mm:ss");
    }

    /// <summary>
    /// Reads rows into DTOs. The Create*Dto(json) helpers return exactly what
    /// JsonConvert.DeserializeObject yields, so the JSON text "null" becomes a null object.
    /// </summary>
    public static class SqliteDtoFactory
    {
        public static UserDto CreateUserDto(string json)
        {
            var userDto = JsonConvert.DeserializeObject<UserDto>(json);
            return userDto;
        }

        public static GroupDto CreateGroupDto(string json)
        {
            var groupDto = JsonConvert.DeserializeObject<GroupDto>(json);
            return groupDto;
        }

        public static KlientDto CreateKlientDto(string json)
        {
            var klientDto = JsonConvert.DeserializeObject<KlientDto>(json);
            return klientDto;
        }
        
        public static OrganisationDto CreateOrganisationDto(string json)
        {
            var organisationDto = JsonConvert.DeserializeObject<OrganisationDto>(json);
            return organisationDto;
        }

        public static List<UserDto> CreateUserDtos(string json)
        {
            var participants = JsonConvert.DeserializeObject<List<UserDto>>(json);
            return participants;
        }

        public static List<ChatDto> CreateChatDtos(string json)
        {
            List<ChatDto> chats = JsonConvert.DeserializeObject<List<ChatDto>>(json);
            return chats;
        }

        /// <summary>
        /// Copies the scalar columns and rebuilds creator and participants from their JSON. Group
        /// chats also get patient data. One-to-one chats get the other participant's status
        /// instead.
        /// </summary>
        public static ChatDto Create(ChatTable chat)
        {
            ChatDto chatDto = new ChatDto();
            if (chat == null)
            {
                return chatDto;
            }

            chatDto.chatId = chat.chatId;
            chatDto.name = chat.name;
            chatDto.image = chat.image;
            chatDto.creator = SqliteDtoFactory.CreateUserDto(chat.creator);
            chatDto.createdAt = chat.createdAt;
            chatDto.participants = SqliteDtoFactory.CreateUserDtos(chat.participants);
            chatDto.lastMessage = chat.lastMessage;
            chatDto.lastActivity = chat.lastActivity;
            chatDto.status = chat.status;
            chatDto.countNewMessages = chat.countNewMessages;
            chatDto.gruppenChat = chat.gruppenChat;
            chatDto.ereigniszeitpunkt = chat.ereigniszeitpunkt;
            chatDto.countMessages = chat.countMessages;

            // A group chat gets a blank participantStatus. patientId and patient are copied only
            // here, so a one-to-one chat's DTO keeps their defaults.
            if (chat.gruppenChat)
            {
                chatDto.participantStatus = "";
                chatDto.patientId = chat.patientId;
                // Guarded because Json.NET throws on a null string; the patient column stays null
                // when SqliteEntityFactory wrote a chat without a patient.
                if (chat.patient != null)
                {
                    chatDto.patient = SqliteDtoFactory.CreateKlientDto(chat.patient);
                }
            }
            else
            {
                // Takes the first participant whose openId differs from the current user's. For
                // participants [me, other], the status is looked up for other.
                try
                {
                    chatDto.participantStatus = getUserStatus(chatDto.participants.FirstOrDefault(p=>p.openId != CurrentUserManager.Instance.CurrentUser.openId)
                        .openId);
                }
                catch (Exception e)
                {
                    // Reached when participants is null, no current user is set, or no other
                    // participant exists (FirstOrDefault gives null); the status then falls back
                    // to blank.
                    chatDto.participantStatus = "";
                }
            }
            return chatDto;
        }

        /// <summary>
        /// Builds a MessageDto for a row from the offline table: tmpId is set, and messageId keeps
        /// its default.
        /// </summary>
        public static MessageDto Create(OfflineMessageTable offlineMessage)
        {
            MessageDto messageDto = new MessageDto();
            if (offlineMessage == null)
            {
                return messageDto;
            }

            messageDto.tmpId = offlineMessage.TmpId;
            messageDto.chatId = offlineMessage.ChatId;
            messageDto.timestamp = offlineMessage.Timestamp;
            messageDto.message = offlineMessage.Message;
            messageDto.type = offlineMessage.Type;
            messageDto.submitter = JsonConvert.DeserializeObject<UserDto>(offlineMessage.Submitter);
            messageDto.status = offlineMessage.Status;

            return messageDto;
        }

        public static KlientDto Create(KlientTable klient)
        {
            KlientDto klientDto = new KlientDto();
            if (klient == null)
            {
                return klientDto;
            }

            klientDto.id = klient.klientId;
            klientDto.vorname = klient.vorname;
            klientDto.nachname = klient.nachname;
            klientDto.image = klient.image;

            return klientDto;
        }
        /// <summary>
        /// Looks openId up in UserinfoManager's status map. Returns "" when the map is null, the
        /// key is absent, or the lookup throws, so callers always get a string.
        /// </summary>
        private static string getUserStatus(string openId)
        {
            try
            {
                if (UserinfoManager.Instance.UserStatus != null && UserinfoManager.Instance.UserStatus.ContainsKey(openId))
                {
                    return UserinfoManager.Instance.UserStatus[openId];
                }
                else
                {
                    return "";
                }

            }
            catch (Exception e)
            {
                return "";
            }
        }
        /// <summary>
        /// Copies every stored field except status, which comes from the status map through
        /// getUserStatus. A user without a map entry therefore gets "" even if the row stored a
        /// status.
        /// </summary>
        public static UserDto Create(UserTable user)
        {
            UserDto userDto = new UserDto();
            if (user == null)
            {
                return userDto;
            }

            userDto.openId = user.openId;
            userDto.firstName = user.firstName;
            userDto.lastName = user.lastName;
            userDto.name = user.name;
            userDto.position = user.position;
            userDto.phone = user.phone;
            userDto.fax = user.fax;
            userDto.image = user.image;
            userDto.mobile = user.mobile;
            userDto.currentpassword = user.currentpassword;
            userDto.password = user.password;
            userDto.mail = user.mail;
            userDto.disabled = user.disabled;
            userDto.street = user.street;
            userDto.zipcode = user.zipcode;
            userDto.city = user.city;
            // group and organisation are stored as JSON and rebuilt into their DTOs here.
            userDto.group = SqliteDtoFactory.CreateGroupDto(user.group);
            userDto.organisation = SqliteDtoFactory.CreateOrganisationDto(user.organisation);
            userDto.admin = user.admin;
            userDto.lastMessageReadAt = user.lastMessageReadAt;

            try
            {
                userDto.status = getUserStatus(user.openId);
            }
            catch (Exception e)
            {
                userDto.status = "";
            }

            return userDto;
        }

        /// <summary>
        /// Builds a display-ready message. Some fields depend on how vorgaenger relates to message:
        /// whether the user image shows and what formattedDetail holds. The chat type comes from
        /// ChatManager.Instance.SelectedChatDto, not from the message's own chat.
        /// </summary>
        public static MessageDto Create(MessageTable message, MessageTable vorgaenger)
        {
            MessageDto messageDto = new MessageDto();
            if (message == null)
            {
                return messageDto;
            }

            var sqliteDbHelper = new SqliteDbHelper();
            ChatDto chatDto = sqliteDbHelper.getChatById(message.chatId).Result;

            messageDto.messageId = message.messageId;
            messageDto.status = message.status;
            messageDto.chatId = message.chatId;
            messageDto.timestamp = message.timestamp;
            messageDto.type = message.type;
            messageDto.message = message.message;
            messageDto.submitter = SqliteDtoFactory.CreateUserDto(message.submitter);
            messageDto.image = message.image;
            // Always starts empty; the stored images column is not read back.
            messageDto.images = new List<string>();
            messageDto.src = message.src;

            // A FILE message whose src CommonUtils.isImageFile accepts is reported as IMAGE, with
            // src as its image.
            if (message.type == TypeEnm.FILE.Name && CommonUtils.isImageFile(message.src))
            {
                messageDto.type = TypeEnm.IMAGE.Name;
                messageDto.image = message.src;
            }


            // No vorgaenger, or a SYSTEM one, starts a new block: the image shows. formattedDetail
            // is "name - timestamp" in group chats and only the timestamp otherwise.
            if (vorgaenger == null || vorgaenger.enumType == TypeEnm.SYSTEM)
            {
                messageDto.isUserImageVisible = true;

                if (ChatManager.Instance.SelectedChatDto.gruppenChat)
                {
                    messageDto.formattedDetail = $"{messageDto.submitter.name} - {messageDto.formattedTimestamp}";
                }
                else
                {
                    messageDto.formattedDetail = $"{messageDto.formattedTimestamp}";
                }
            }
            else
            {
                UserDto vorgaengerSubmitter = SqliteDtoFactory.CreateUserDto(vorgaenger.submitter);
                // Same submitter as vorgaenger means a continuing block, so the image is hidden.
                // The detail is blank when both timestamps format to the same text. With minute
                // precision, messages at 10:15:05 and 10:15:50 on the same day give a blank
                // detail. 10:15 and 10:16 show the timestamp.
                if (vorgaengerSubmitter.openId == messageDto.submitter.openId)
                {
                    messageDto.isUserImageVisible = false;
                    if (vorgaenger.formattedTimestamp == messageDto.formattedTimestamp)
                    {
                        messageDto.formattedDetail = string.Empty;
                    }
                    else
                    {
                        messageDto.formattedDetail = $"{messageDto.formattedTimestamp}";
                    }
                }
                else
                {
                    // A different submitter starts a new block, formatted as in the no-vorgaenger
                    // case.
                    messageDto.isUserImageVisible = true;

                    if (ChatManager.Instance.SelectedChatDto.gruppenChat)
                    {
                        messageDto.formattedDetail = $"{messageDto.submitter.name} - {messageDto.formattedTimestamp}";
                    }
                    else
                    {
                        messageDto.formattedDetail = $"{messageDto.formattedTimestamp}";
                    }
                }
            }

            return messageDto;
        }

        public static TourDto Create(TourTable tour)
        {
            TourDto tourDto = new TourDto();
            if (tour == null)
            {
                return tourDto;
            }

            tourDto.tourId = tour.tourId;
            tourDto.bezeichnung = tour.bezeichnung;
            tourDto.kuerzel = tour.kuerzel;
            // Rebuilds the tour's chat list from the JSON stored in the chats column.
            tourDto.chats = SqliteDtoFactory.CreateChatDtos(tour.chats);
            tourDto.day = tour.day;
            tourDto.lastRefresh = tour.lastRefresh;

            return tourDto;
        }

        public static WebservicelogDto Create(WebservicelogTable webservicelog)
        {
            WebservicelogDto webservicelogDto = new WebservicelogDto();
            if (webservicelog == null)
            {
                return webservicelogDto;
            }

            webservicelogDto.logid = webservicelog.logid;
            webservicelogDto.lastRefreshDate = webservicelog.lastRefreshDate;

            return webservicelogDto;
        }


        public static UserserviceDto Create(UserserviceTable userservice)
        {
            UserserviceDto userserviceDto = new UserserviceDto();
            if (userservice == null)
            {
                return userserviceDto;
            }

            userserviceDto.id = userservice.id;
            userserviceDto.guid = userservice.guid;

            return userserviceDto;
        }

        public static NewsDto Create(NewsTable news)
        {
            NewsDto newsDto = new NewsDto();
            if (news == null)
            {
                return newsDto;
            }

            newsDto.Id = news.Id;
            newsDto.Image = news.Image;
            newsDto.Link = news.Link;
            newsDto.Title = news.Title;
            newsDto.PubDate = news.PubDate;
            newsDto.Content = news.Content;
            newsDto.Teaser = news.Teaser;
            newsDto.CreatedBy = news.CreatedBy;
            newsDto.CreatedAt = news.CreatedAt;
            // Category is stored as JSON and deserialized into a NewsCategoryDto.
            newsDto.Category = JsonConvert.DeserializeObject<NewsCategoryDto>(news.Category);
            newsDto.OrganisationId = news.OrganisationId;
            newsDto.Likes = news.Likes;
            newsDto.IsLiked = news.IsLiked;
            newsDto.CommentCount = news.CommentCount;
            return newsDto;
        }

        public static NewsCommentDto Create(NewsCommentTable comment)
        {
            NewsCommentDto commentDto = new NewsCommentDto();
            if (comment == null)
            {
                return commentDto;
            }

            commentDto.Id = comment.Id;
            commentDto.CommentValue = comment.CommentValue;
            commentDto.UserId = comment.UserId;
            commentDto.NewsId = comment.NewsId;
            return commentDto;
        }
    }

    /// <summary>
    /// Builds rows from DTOs. Nested DTOs are serialized to JSON columns, and derived sort/display
    /// columns are filled.
    /// </summary>
    public static class SqliteEntityFactory
    {
        public static ChatTable Create(ChatDto chatDto)
        {
            // Any exception while mapping makes this return null, so callers can get null even for
            // a non-null chatDto. participantStatus is not stored.
            try
            {
                ChatTable chatTable = new ChatTable();
                if (chatDto == null)
                {
                    return chatTable;
                }

                chatTable.chatId = chatDto.chatId;
                chatTable.name = chatDto.name;
                chatTable.image = chatDto.image;
                chatTable.createdAt = chatDto.createdAt;
                chatTable.lastMessage = chatDto.lastMessage;
                chatTable.lastActivity = chatDto.lastActivity;
                chatTable.status = chatDto.status;
                chatTable.countNewMessages = chatDto.countNewMessages;
                chatTable.gruppenChat = chatDto.gruppenChat;

                // Json.NET writes a null object as the text "null", which the DTO factory reads
                // back as null.
                chatTable.creator = JsonConvert.SerializeObject(chatDto.creator);
                chatTable.participants = JsonConvert.SerializeObject(chatDto.participants);

                chatTable.patientId = chatDto.patientId;
                chatTable.ereigniszeitpunkt = chatDto.ereigniszeitpunkt;
                chatTable.countMessages = chatDto.countMessages;
                // When patient is null, both patient columns stay null, which
                // SqliteDtoFactory.Create(ChatTable) checks before deserializing.
                if (chatDto.patient != null)
                {
                    chatTable.patient = JsonConvert.SerializeObject(chatDto.patient);
                    chatTable.formattedPatientName = chatDto.patient.formattedName;
                }

                // For example, lastActivity 0 stores long.MaxValue, while lastActivity 5000 stores
                // 5000.
                if (chatDto.lastActivity == 0)
                {
                    chatTable.dateForSort = long.MaxValue;
                }
                else
                {
                    chatTable.dateForSort = chatDto.lastActivity;
                }

                return chatTable;
            }
            catch (Exception ex)
            {
                return null;
            }
        }

        public static MessageTable Create(MessageDto messageDto)
        {
            MessageTable messageTable = new MessageTable();
            if (messageDto == null)
            {
                return messageTable;
            }

            messageTable.messageId = messageDto.messageId;
            messageTable.status = messageDto.status;
            messageTable.chatId = messageDto.chatId;
            messageTable.timestamp = messageDto.timestamp;
            messageTable.type = messageDto.type;
            messageTable.message = messageDto.message;

            messageTable.submitter = JsonConvert.SerializeObject(messageDto.submitter);
            messageTable.image = messageDto.image;
            // Written only for a non-empty list; otherwise the column stays null.
            if (messageDto.images != null && messageDto.images.Count > 0)
            {
                messageTable.images = messageDto.images.ToString();
            }

            messageTable.src = messageDto.src;

            return messageTable;
        }

        /// <summary>
        /// Stores an unsent message in the offline table under its tmpId, with the submitter
        /// serialized to JSON.
        /// </summary>
        public static OfflineMessageTable CreateOfflineMessage(MessageDto messageDto)
        {
            OfflineMessageTable messageTable = new OfflineMessageTable();
            if (messageDto == null)
            {
                return messageTable;
            }

            messageTable.TmpId = messageDto.tmpId;
            messageTable.ChatId = messageDto.chatId;
            messageTable.Timestamp = messageDto.timestamp;
            messageTable.Message = messageDto.message;
            messageTable.Type = messageDto.type;
            messageTable.Submitter = JsonConvert.SerializeObject(messageDto.submitter);
            messageTable.Status = messageDto.status;

            return messageTable;
        }

        public static UserTable Create(UserDto userDto)
        {
            UserTable userTable = new UserTable();
            if (userDto == null)
            {
                return userTable;
            }

            userTable.openId = userDto.openId;
            userTable.firstName = userDto.firstName;
            userTable.lastName = userDto.lastName;
            userTable.name = userDto.name;
            userTable.position = userDto.position;
            userTable.phone = userDto.phone;
            userTable.fax = userDto.fax;
            userTable.image = userDto.image;
            userTable.mobile = userDto.mobile;
            userTable.currentpassword = userDto.currentpassword;
            userTable.password = userDto.password;
            userTable.mail = userDto.mail;
            userTable.disabled = userDto.disabled;
            userTable.street = userDto.street;
            userTable.zipcode = userDto.zipcode;
            userTable.city = userDto.city;

            userTable.group = JsonConvert.SerializeObject(userDto.group);
            userTable.organisation = JsonConvert.SerializeObject(userDto.organisation);
            // Stored here, though SqliteDtoFactory.Create(UserTable) replaces it with the status
            // map's value on read.
            userTable.status = userDto.status;
            userTable.admin = userDto.admin;
            userTable.lastMessageReadAt = userDto.lastMessageReadAt;

            return userTable;
        }

        public static KlientTable Create(KlientDto klientDto)
        {
            KlientTable klientTable = new KlientTable();
            if (klientDto == null)
            {
                return klientTable;
            }

            klientTable.klientId = klientDto.id;
            klientTable.vorname = klientDto.vorname;
            klientTable.nachname = klientDto.nachname;
            klientTable.image = klientDto.image;

            return klientTable;
        }

        public static TourTable Create(TourDto tourDto)
        {
            TourTable tourTable = new TourTable();
            if (tourDto == null)
            {
                return tourTable;
            }

            tourTable.tourId = tourDto.tourId;
            tourTable.bezeichnung = tourDto.bezeichnung;
            tourTable.kuerzel = tourDto.kuerzel;
            // The whole chat list goes into one JSON column.
            tourTable.chats = JsonConvert.SerializeObject(tourDto.chats);
            tourTable.day = tourDto.day;
            tourTable.lastRefresh = tourDto.lastRefresh;

            return tourTable;
        }

        public static NewsTable Create(NewsDto newsDto)
        {
            NewsTable newsTable = new NewsTable();
            if (newsDto == null)
            {
                return newsTable;
            }

            newsTable.Id = newsDto.Id;
            newsTable.Image = newsDto.Image;
            newsTable.Link = newsDto.Link;
            newsTable.Title = newsDto.Title;
            newsTable.PubDate = newsDto.PubDate;
            newsTable.Content = newsDto.Content;
            newsTable.Teaser = newsDto.Teaser;
            newsTable.CreatedBy = newsDto.CreatedBy;
            newsTable.CreatedAt = newsDto.CreatedAt;
            // Category is serialized to JSON, mirroring SqliteDtoFactory.Create(NewsTable).
            newsTable.Category = JsonConvert.SerializeObject(newsDto.Category);
            newsTable.OrganisationId = newsDto.OrganisationId;
            newsTable.Likes = newsDto.Likes;
            newsTable.IsLiked = newsDto.IsLiked;
            newsTable.CommentCount = newsDto.CommentCount;
            return newsTable;
        }

        public static NewsCommentTable Create(NewsCommentDto commentDto)
        {
            NewsCommentTable commentTable = new NewsCommentTable();
            if (commentDto == null)
            {
                return commentTable;
            }

            // Straight field copy, the inverse of SqliteDtoFactory.Create(NewsCommentTable).
            commentTable.Id = commentDto.Id;
            commentTable.CommentValue = commentDto.CommentValue;
            commentTable.UserId = commentDto.UserId;
            commentTable.NewsId = commentDto.NewsId;
            return commentTable;
        }

    }
}
