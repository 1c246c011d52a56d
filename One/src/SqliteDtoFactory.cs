/*
 * Turns SQLite rows back into DTOs. The string helpers parse JSON columns into nested DTOs with
 * Newtonsoft.Json. Every Create overload returns a new, empty DTO for a null row rather than null.
 * User and one-to-one chat status comes from UserinfoManager.Instance.UserStatus, not from stored
 * columns, and is "" when unknown. Message conversion also looks at the previous message and
 * ChatManager.Instance.SelectedChatDto to decide avatar visibility and header text.
 */
using Mitaro3Toolkit;
using Newtonsoft.Json;
using One.Shared;
using System.Collections.Generic;
using System;
using System.Linq;

namespace One
{
    public static class SqliteDtoFactory
    {

        /// <summary>
        /// Each string helper deserializes one JSON column into its named type; the row converters
        /// below use them for nested objects.
        /// </summary>
        public static UserDto CreateUserDto(string json)
        {
            return JsonConvert.DeserializeObject<UserDto>(json);
        }

        public static GroupDto CreateGroupDto(string json)
        {
            return JsonConvert.DeserializeObject<GroupDto>(json);
        }

        public static KlientDto CreateKlientDto(string json)
        {
            return JsonConvert.DeserializeObject<KlientDto>(json);
        }

        public static OrganisationDto CreateOrganisationDto(string json)
        {
            return JsonConvert.DeserializeObject<OrganisationDto>(json);
        }

        public static List<UserDto> CreateUserDtos(string json)
        {
            return JsonConvert.DeserializeObject<List<UserDto>>(json);
        }

        public static List<ChatDto> CreateChatDtos(string json)
        {
            return JsonConvert.DeserializeObject<List<ChatDto>>(json);
        }

        /// <summary>
        /// Copies the chat's plain columns and parses creator and participants from JSON, then
        /// fills the fields that depend on gruppenChat.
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
            chatDto.creator = CreateUserDto(chat.creator);
            chatDto.createdAt = chat.createdAt;
            chatDto.participants = CreateUserDtos(chat.participants);
            chatDto.lastMessage = chat.lastMessage;
            chatDto.lastActivity = chat.lastActivity;
            chatDto.status = chat.status;
            chatDto.countNewMessages = chat.countNewMessages;
            chatDto.gruppenChat = chat.gruppenChat;
            chatDto.ereigniszeitpunkt = chat.ereigniszeitpunkt;
            chatDto.countMessages = chat.countMessages;
            // Group chats get an empty participantStatus and keep patientId, and patient when
            // present; other chats leave patientId at 0 and patient unset.
            if (chat.gruppenChat)
            {
                chatDto.participantStatus = "";
                chatDto.patientId = chat.patientId;
                if (chat.patient != null)
                {
                    chatDto.patient = CreateKlientDto(chat.patient);
                }
            }
            else
            {
                try
                {
                    // Takes the first participant whose openId differs from the current user's,
                    // e.g. participants [current user, U2] gives U2's status. A null participants
                    // list, no other participant or no current user throws here and ends as "".
                    chatDto.participantStatus = getUserStatus(chatDto.participants.FirstOrDefault(p => p.openId != CurrentUserManager.Instance.CurrentUser.openId).openId);
                }
                catch (Exception)
                {
                    chatDto.participantStatus = "";
                }

            }

            return chatDto;
        }

        /// <summary>
        /// Submitter is parsed from its JSON column; messageId is not set, since the offline row
        /// has only TmpId as identity.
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

        /// <summary>
        /// The row's klientId becomes the DTO's id.
        /// </summary>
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
        /// Returns the mapped status, or "" when the map is null or has no such key; a null openId
        /// makes ContainsKey throw, and the catch also turns that into "".
        /// </summary>
        private static string getUserStatus(String openId)
        {
            try
            {
                if (UserinfoManager.Instance.UserStatus != null && UserinfoManager.Instance.UserStatus.ContainsKey(openId))
                {
                    return UserinfoManager.Instance.UserStatus[openId];
                }
                return "";
            }
            catch (Exception)
            {
                return "";
            }
        }

        /// <summary>
        /// Copies the columns and parses group and organisation from JSON; the stored status column
        /// is not read, because status comes from the live UserStatus map.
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
            userDto.group = CreateGroupDto(user.group);
            userDto.organisation = CreateOrganisationDto(user.organisation);
            userDto.admin = user.admin;
            userDto.lastMessageReadAt = user.lastMessageReadAt;

            try
            {
                userDto.status = getUserStatus(user.openId);
            }
            catch (Exception)
            {
                userDto.status = "";
            }
            return userDto;
        }

        /// <summary>
        /// vorgaenger is the message before this one; together with the selected chat it decides
        /// isUserImageVisible and formattedDetail.
        /// </summary>
        public static MessageDto Create(MessageTable message, MessageTable vorgaenger)
        {
            MessageDto messageDto = new MessageDto();
            if (message == null)
            {
                return messageDto;
            }
            SqliteDbHelper sqliteDbHelper = new SqliteDbHelper();
            var currentChat = sqliteDbHelper.getChatById(message.chatId).Result;
            messageDto.messageId = message.messageId;
            messageDto.status = message.status;
            messageDto.chatId = message.chatId;
            messageDto.timestamp = message.timestamp;
            messageDto.type = message.type;
            messageDto.message = message.message;
            messageDto.submitter = CreateUserDto(message.submitter);
            messageDto.image = message.image;
            // images always starts as an empty list; only image and src carry picture sources.
            messageDto.images = new List<string>();
            messageDto.src = message.src;
            // A FILE message whose src CommonUtils.isImageFile accepts is turned into an IMAGE
            // message with image set to src; other FILE messages stay FILE.
            if (message.type == TypeEnm.FILE.Name)
            {
                if (CommonUtils.isImageFile(message.src))
                {
                    messageDto.type = TypeEnm.IMAGE.Name;
                    messageDto.image = message.src;
                }
            }
            // With no vorgaenger, or a SYSTEM one, a new block starts: the avatar shows, and the
            // header is the timestamp, prefixed with the submitter's name when the selected chat
            // is a group chat.
            if (vorgaenger == null || vorgaenger.enumType == TypeEnm.SYSTEM)
            {
                messageDto.isUserImageVisible = true;
                if (ChatManager.Instance.SelectedChatDto.gruppenChat)
                {
                    messageDto.formattedDetail = string.Format("{0} - {1}", messageDto.submitter.name, messageDto.formattedTimestamp);
                }
                else
                {
                    messageDto.formattedDetail = string.Format("{0}", messageDto.formattedTimestamp);
                }
            }
            else
            {
                // The previous submitter is parsed from its JSON column so the two openIds can be
                // compared.
                var submitter = CreateUserDto(vorgaenger.submitter);
                // The same submitter as before hides the avatar; the header is empty when both
                // formatted timestamp strings match, so a run of messages in one minute shows a
                // single time.
                if (submitter.openId == messageDto.submitter.openId)
                {
                    messageDto.isUserImageVisible = false;
                    if (vorgaenger.formattedTimestamp == messageDto.formattedTimestamp)
                    {
                        messageDto.formattedDetail = string.Empty;
                    }
                    else
                    {
                        messageDto.formattedDetail = string.Format("{0}", messageDto.formattedTimestamp);
                    }
                }
                else
                {
                    // A change of submitter starts a new block with the same header rules as the
                    // first message.
                    messageDto.isUserImageVisible = true;
                    if (ChatManager.Instance.SelectedChatDto.gruppenChat)
                    {
                        messageDto.formattedDetail = string.Format("{0} - {1}", messageDto.submitter.name, messageDto.formattedTimestamp);
                    }
                    else
                    {
                        messageDto.formattedDetail = string.Format("{0}", messageDto.formattedTimestamp);
                    }
                }
            }

            return messageDto;
        }


        /// <summary>
        /// chats is parsed from its JSON column into a List&lt;ChatDto&gt;.
        /// </summary>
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
            tourDto.chats = CreateChatDtos(tour.chats);
            tourDto.day = tour.day;
            tourDto.lastRefresh = tour.lastRefresh;
            return tourDto;
        }

        /// <summary>
        /// Copies logid and lastRefreshDate.
        /// </summary>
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

        /// <summary>
        /// Copies id and guid.
        /// </summary>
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

        /// <summary>
        /// Category is parsed from JSON into a NewsCategoryDto; the other fields are copied as they
        /// are.
        /// </summary>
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
            newsDto.Category = JsonConvert.DeserializeObject<NewsCategoryDto>(news.Category);
            newsDto.OrganisationId = news.OrganisationId;
            newsDto.Likes = news.Likes;
            newsDto.IsLiked = news.IsLiked;
            newsDto.CommentCount = news.CommentCount;
            return newsDto;
        }

        /// <summary>
        /// Copies the four comment fields as they are.
        /// </summary>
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
}
