/*
 * Turns DTOs into sqlite-net rows, the reverse of SqliteDtoFactory. Nested objects are flattened
 * into JSON strings with Newtonsoft.Json, and SqliteDtoFactory later parses them back. Every
 * Create returns an empty row for null input. Only the chat conversion catches exceptions, and it
 * returns null when one occurs, so its callers can get a filled row, an empty row or null.
 */
using Newtonsoft.Json;
using One.Shared;
using System;

namespace One
{
    public static class SqliteEntityFactory
    {
        /// <summary>
        /// A null dto gives an empty ChatTable with chatId 0, while an exception anywhere in the
        /// copy gives null.
        /// </summary>
        public static ChatTable Create(ChatDto chatDto)
        {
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
                // A null creator or participants list is written as the JSON text "null", which
                // parses back to null.
                chatTable.creator = JsonConvert.SerializeObject(chatDto.creator);
                chatTable.participants = JsonConvert.SerializeObject(chatDto.participants);
                chatTable.patientId = chatDto.patientId;
                chatTable.ereigniszeitpunkt = chatDto.ereigniszeitpunkt;
                chatTable.countMessages = chatDto.countMessages;
                // patient and formattedPatientName are written only when a patient exists;
                // otherwise both columns stay null.
                if (chatDto.patient != null)
                {
                    chatTable.patient = JsonConvert.SerializeObject(chatDto.patient);
                    chatTable.formattedPatientName = chatDto.patient.formattedName;
                }
                // Chats with lastActivity 0 get dateForSort = long.MaxValue (9223372036854775807)
                // and sort at the far end, and any other value is copied as it is.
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
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// submitter is always serialized, while images is serialized only when the list has
        /// entries; a null or empty list leaves the column null.
        /// </summary>
        public static MessageTable Create(MessageDto messageDto)
        {
            MessageTable messageEntity = new MessageTable();
            if (messageDto == null)
            {
                return messageEntity;
            }
            messageEntity.messageId = messageDto.messageId;
            messageEntity.status = messageDto.status;
            messageEntity.chatId = messageDto.chatId;
            messageEntity.timestamp = messageDto.timestamp;
            messageEntity.type = messageDto.type;
            messageEntity.message = messageDto.message;
            messageEntity.submitter = JsonConvert.SerializeObject(messageDto.submitter);
            messageEntity.image = messageDto.image;
            if (messageDto.images != null && messageDto.images.Count > 0)
            {
                messageEntity.images = JsonConvert.SerializeObject(messageDto.images);
            }
            messageEntity.src = messageDto.src;
            return messageEntity;
        }

        /// <summary>
        /// The row is keyed by tmpId, because the offline table has no messageId column.
        /// </summary>
        public static OfflineMessageTable CreateOfflineMessage(MessageDto messageDto)
        {
            OfflineMessageTable offlineMessage = new OfflineMessageTable();
            if (messageDto == null)
            {
                return offlineMessage;
            }
            offlineMessage.TmpId = messageDto.tmpId;
            offlineMessage.ChatId = messageDto.chatId;
            offlineMessage.Timestamp = messageDto.timestamp;
            offlineMessage.Message = messageDto.message;
            offlineMessage.Type = messageDto.type;
            offlineMessage.Submitter = JsonConvert.SerializeObject(messageDto.submitter);
            offlineMessage.Status = messageDto.status;
            return offlineMessage;
        }

        /// <summary>
        /// group and organisation become JSON; status is stored from the DTO, though
        /// SqliteDtoFactory takes status from UserinfoManager when reading.
        /// </summary>
        public static UserTable Create(UserDto userDto)
        {
            UserTable userEntity = new UserTable();
            if (userDto == null)
            {
                return userEntity;
            }
            userEntity.openId = userDto.openId;
            userEntity.firstName = userDto.firstName;
            userEntity.lastName = userDto.lastName;
            userEntity.name = userDto.name;
            userEntity.position = userDto.position;
            userEntity.phone = userDto.phone;
            userEntity.fax = userDto.fax;
            userEntity.image = userDto.image;
            userEntity.mobile = userDto.mobile;
            userEntity.currentpassword = userDto.currentpassword;
            userEntity.password = userDto.password;
            userEntity.mail = userDto.mail;
            userEntity.disabled = userDto.disabled;
            userEntity.street = userDto.street;
            userEntity.zipcode = userDto.zipcode;
            userEntity.city = userDto.city;
            userEntity.group = JsonConvert.SerializeObject(userDto.group);
            userEntity.organisation = JsonConvert.SerializeObject(userDto.organisation);
            userEntity.status = userDto.status;
            userEntity.admin = userDto.admin;
            userEntity.lastMessageReadAt = userDto.lastMessageReadAt;
            return userEntity;
        }

        /// <summary>
        /// The DTO's id becomes klientId, the table's primary key.
        /// </summary>
        public static KlientTable Create(KlientDto klientDto)
        {
            KlientTable klientEntity = new KlientTable();
            if (klientDto == null)
            {
                return klientEntity;
            }
            klientEntity.klientId = klientDto.id;
            klientEntity.vorname = klientDto.vorname;
            klientEntity.nachname = klientDto.nachname;
            klientEntity.image = klientDto.image;
            return klientEntity;
        }

        /// <summary>
        /// The chats list is serialized to JSON, which SqliteDtoFactory.CreateChatDtos reads back.
        /// </summary>
        public static TourTable Create(TourDto tourDto)
        {
            TourTable tourEntity = new TourTable();
            if (tourDto == null)
            {
                return tourEntity;
            }
            tourEntity.tourId = tourDto.tourId;
            tourEntity.bezeichnung = tourDto.bezeichnung;
            tourEntity.kuerzel = tourDto.kuerzel;
            tourEntity.chats = JsonConvert.SerializeObject(tourDto.chats);
            tourEntity.day = tourDto.day;
            tourEntity.lastRefresh = tourDto.lastRefresh;
            return tourEntity;
        }

        /// <summary>
        /// Category is serialized to JSON; the other fields are copied as they are.
        /// </summary>
        public static NewsTable Create(NewsDto newsDto)
        {
            NewsTable newsEntity = new NewsTable();
            if (newsDto == null)
            {
                return newsEntity;
            }
            newsEntity.Id = newsDto.Id;
            newsEntity.Image = newsDto.Image;
            newsEntity.Link = newsDto.Link;
            newsEntity.Title = newsDto.Title;
            newsEntity.PubDate = newsDto.PubDate;
            newsEntity.Content = newsDto.Content;
            newsEntity.Teaser = newsDto.Teaser;
            newsEntity.CreatedBy = newsDto.CreatedBy;
            newsEntity.CreatedAt = newsDto.CreatedAt;
            newsEntity.Category = JsonConvert.SerializeObject(newsDto.Category);
            newsEntity.OrganisationId = newsDto.OrganisationId;
            newsEntity.Likes = newsDto.Likes;
            newsEntity.IsLiked = newsDto.IsLiked;
            newsEntity.CommentCount = newsDto.CommentCount;
            return newsEntity;
        }

        /// <summary>
        /// Copies the four comment fields as they are.
        /// </summary>
        public static NewsCommentTable Create(NewsCommentDto commentDto)
        {
            NewsCommentTable commentEntity = new NewsCommentTable();
            if (commentDto == null)
            {
                return commentEntity;
            }
            commentEntity.Id = commentDto.Id;
            commentEntity.CommentValue = commentDto.CommentValue;
            commentEntity.UserId = commentDto.UserId;
            commentEntity.NewsId = commentDto.NewsId;
            return commentEntity;
        }
    }
}
