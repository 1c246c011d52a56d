using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Mitaro3Toolkit;
using One.Shared;
using SQLite;
using Xamarin.Forms;

namespace One
{
    /// <summary>
    /// The app's local database on sqlite-net, one file in the app data folder. Rows are the table
    /// classes; SqliteEntityFactory and SqliteDtoFactory convert between them and the DTOs.
    /// </summary>
    public class SqliteDbHelper : ISqliteHelper
    {
        #region CONST
        private const string DB_DATEINAME = "one.db3";

        /// <summary>
        /// Chats with one of these states make up the archive; every other chat is in the normal
        /// chat list.
        /// </summary>
        private static readonly string[] ARCHIV_STATUS = { ChatStatusEnm.ARCHIVE.Name, ChatStatusEnm.REMOVED.Name };

        private const string SQL_NICHT_ARCHIVIERT = "(status IS NULL OR status NOT IN (?, ?))";
        private const string SQL_ARCHIVIERT = "status IN (?, ?)";
        #endregion

        #region MEMBERS
        /// <summary>
        /// One connection per database file, shared by every instance: SqliteDtoFactory creates a
        /// new helper for each message it converts. The tables are created once, when the file is
        /// first opened.
        /// </summary>
        private static readonly ConcurrentDictionary<string, Lazy<Task<SQLiteAsyncConnection>>> _verbindungen =
            new ConcurrentDictionary<string, Lazy<Task<SQLiteAsyncConnection>>>();

        private readonly string _dbPath;
        #endregion

        public SqliteDbHelper()
        {
            // The database lies in the app data folder, beside the toolkit's documents folders.
            _dbPath = Path.Combine(CommonUtils.getAppDataPath(), DB_DATEINAME);
        }

        #region Connection

        public string getDbPath()
        {
            return _dbPath;
        }

        private Task<SQLiteAsyncConnection> GetConnection()
        {
            return _verbindungen.GetOrAdd(_dbPath, pfad => new Lazy<Task<SQLiteAsyncConnection>>(() => OpenDatabase(pfad))).Value;
        }

        private static async Task<SQLiteAsyncConnection> OpenDatabase(string pfad)
        {
            SQLiteAsyncConnection verbindung = new SQLiteAsyncConnection(pfad);
            await verbindung.CreateTableAsync<UserTable>().ConfigureAwait(false);
            await verbindung.CreateTableAsync<CalrerelUserTable>().ConfigureAwait(false);
            await verbindung.CreateTableAsync<ChatTable>().ConfigureAwait(false);
            await verbindung.CreateTableAsync<MessageTable>().ConfigureAwait(false);
            await verbindung.CreateTableAsync<OfflineMessageTable>().ConfigureAwait(false);
            await verbindung.CreateTableAsync<KlientTable>().ConfigureAwait(false);
            await verbindung.CreateTableAsync<TourTable>().ConfigureAwait(false);
            await verbindung.CreateTableAsync<WebservicelogTable>().ConfigureAwait(false);
            await verbindung.CreateTableAsync<NewsTable>().ConfigureAwait(false);
            await verbindung.CreateTableAsync<NewsCommentTable>().ConfigureAwait(false);
            await verbindung.CreateTableAsync<SequenceTable>().ConfigureAwait(false);
            await verbindung.CreateTableAsync<UserserviceTable>().ConfigureAwait(false);
            return verbindung;
        }

        /// <summary>
        /// Writes of more than one row go through one transaction, so a list is stored whole or not
        /// at all.
        /// </summary>
        private async Task RunInTransaction(Action<SQLiteConnection> aktion)
        {
            SQLiteAsyncConnection db = await GetConnection().ConfigureAwait(false);
            await db.RunInTransactionAsync(aktion).ConfigureAwait(false);
        }
        #endregion

        #region Chats
        /// <summary>
        /// The chat list, without archived chats, most recent activity first; chats without
        /// activity come first (see ChatTable.dateForSort).
        /// </summary>
        public async Task<List<ChatDto>> getAllChats()
        {
            SQLiteAsyncConnection db = await GetConnection().ConfigureAwait(false);
            List<ChatTable> chats = await db.QueryAsync<ChatTable>("SELECT * FROM Chat WHERE " + SQL_NICHT_ARCHIVIERT + " ORDER BY dateForSort DESC", ARCHIV_STATUS[0], ARCHIV_STATUS[1]).ConfigureAwait(false);
            return chats.Select(c => SqliteDtoFactory.Create(c)).ToList();
        }

        public async Task<List<ChatDto>> getArchivedChats()
        {
            SQLiteAsyncConnection db = await GetConnection().ConfigureAwait(false);
            List<ChatTable> chats = await db.QueryAsync<ChatTable>("SELECT * FROM Chat WHERE " + SQL_ARCHIVIERT + " ORDER BY dateForSort DESC", ARCHIV_STATUS[0], ARCHIV_STATUS[1]).ConfigureAwait(false);
            return chats.Select(c => SqliteDtoFactory.Create(c)).ToList();
        }

        /// <summary>
        /// The search matches the chat name or the patient's name, as the chat list shows both.
        /// </summary>
        public async Task<List<ChatDto>> getChatsByName(string name)
        {
            SQLiteAsyncConnection db = await GetConnection().ConfigureAwait(false);
            string muster = "%" + name + "%";
            List<ChatTable> chats = await db.QueryAsync<ChatTable>("SELECT * FROM Chat WHERE " + SQL_NICHT_ARCHIVIERT + " AND (name LIKE ? OR formattedPatientName LIKE ?) ORDER BY dateForSort DESC", ARCHIV_STATUS[0], ARCHIV_STATUS[1], muster, muster).ConfigureAwait(false);
            return chats.Select(c => SqliteDtoFactory.Create(c)).ToList();
        }

        public async Task<List<ChatDto>> getArchivedChatsByName(string name)
        {
            SQLiteAsyncConnection db = await GetConnection().ConfigureAwait(false);
            string muster = "%" + name + "%";
            List<ChatTable> chats = await db.QueryAsync<ChatTable>("SELECT * FROM Chat WHERE " + SQL_ARCHIVIERT + " AND (name LIKE ? OR formattedPatientName LIKE ?) ORDER BY dateForSort DESC", ARCHIV_STATUS[0], ARCHIV_STATUS[1], muster, muster).ConfigureAwait(false);
            return chats.Select(c => SqliteDtoFactory.Create(c)).ToList();
        }

        /// <summary>
        /// A missing chat gives an empty ChatDto, as SqliteDtoFactory does for a null row.
        /// </summary>
        public async Task<ChatDto> getChatById(long chatId)
        {
            SQLiteAsyncConnection db = await GetConnection().ConfigureAwait(false);
            ChatTable chat = await db.FindAsync<ChatTable>(chatId).ConfigureAwait(false);
            return SqliteDtoFactory.Create(chat);
        }

        /// <summary>
        /// With checkDeleted the list is the server's complete chat list, so every local chat not
        /// in it is dropped with its messages.
        /// </summary>
        public async Task saveChatDtos(List<ChatDto> chatDtos, bool checkDeleted)
        {
            if (chatDtos == null)
            {
                return;
            }
            List<ChatTable> chats = chatDtos.Select(c => SqliteEntityFactory.Create(c)).Where(c => c != null).ToList();
            await RunInTransaction(conn =>
            {
                foreach (ChatTable chat in chats)
                {
                    conn.InsertOrReplace(chat);
                }
                if (checkDeleted)
                {
                    HashSet<long> gelistet = new HashSet<long>(chats.Select(c => c.chatId));
                    foreach (long chatId in conn.QueryScalars<long>("SELECT chatId FROM Chat"))
                    {
                        if (!gelistet.Contains(chatId))
                        {
                            DeleteChatWithItsData(conn, chatId);
                        }
                    }
                }
            }).ConfigureAwait(false);
            await SendBadgeCount().ConfigureAwait(false);
        }

        public async Task saveChatDto(ChatDto chatDto)
        {
            if (chatDto == null)
            {
                return;
            }
            ChatTable chat = SqliteEntityFactory.Create(chatDto);
            if (chat == null)
            {
                return;
            }
            SQLiteAsyncConnection db = await GetConnection().ConfigureAwait(false);
            await db.InsertOrReplaceAsync(chat).ConfigureAwait(false);
            await SendBadgeCount().ConfigureAwait(false);
        }

        public async Task deleteChat(long chatId)
        {
            await RunInTransaction(conn => DeleteChatWithItsData(conn, chatId)).ConfigureAwait(false);
            await SendBadgeCount().ConfigureAwait(false);
        }

        public async Task deleteChats(List<ChatDto> chatDtos)
        {
            if (chatDtos == null)
            {
                return;
            }
            await RunInTransaction(conn =>
            {
                foreach (ChatDto chatDto in chatDtos.Where(c => c != null))
                {
                    DeleteChatWithItsData(conn, chatDto.chatId);
                }
            }).ConfigureAwait(false);
            await SendBadgeCount().ConfigureAwait(false);
        }

        /// <summary>
        /// A chat goes with everything kept for it: messages, unsent messages and its sync point,
        /// so a chat that comes back is loaded afresh.
        /// </summary>
        private static void DeleteChatWithItsData(SQLiteConnection conn, long chatId)
        {
            conn.Delete<ChatTable>(chatId);
            conn.Execute("DELETE FROM Message WHERE chatId = ?", chatId);
            conn.Execute("DELETE FROM OfflineMessage WHERE ChatId = ?", chatId);
            conn.Delete<WebservicelogTable>(chatId);
        }

        /// <summary>
        /// The chat tab's badge listens for this message from an ISqliteHelper: the unread count of
        /// all chats in the chat list, sent after every change to the stored chats.
        /// </summary>
        private async Task SendBadgeCount()
        {
            SQLiteAsyncConnection db = await GetConnection().ConfigureAwait(false);
            long anzahl = await db.ExecuteScalarAsync<long>("SELECT IFNULL(SUM(countNewMessages), 0) FROM Chat WHERE " + SQL_NICHT_ARCHIVIERT, ARCHIV_STATUS[0], ARCHIV_STATUS[1]).ConfigureAwait(false);
            MessagingCenter.Send<ISqliteHelper, long>(this, Constants.MESSAGE_UPDATE_BADGE_COUNT, anzahl);
        }
        #endregion

        #region Messages
        public async Task<int> GetCountMessagesForChat(long chatId)
        {
            SQLiteAsyncConnection db = await GetConnection().ConfigureAwait(false);
            return await db.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM Message WHERE chatId = ?", chatId).ConfigureAwait(false);
        }

        /// <summary>
        /// All messages of the chat, oldest first, as the message page lists them.
        /// </summary>
        public async Task<List<MessageDto>> getAllMessagesForChat(long chatId)
        {
            SQLiteAsyncConnection db = await GetConnection().ConfigureAwait(false);
            List<MessageTable> messages = await db.QueryAsync<MessageTable>("SELECT * FROM Message WHERE chatId = ? ORDER BY timestamp, messageId", chatId).ConfigureAwait(false);
            return CreateMessageDtos(messages);
        }

        /// <summary>
        /// Pages newest first, like the server's chat.messages.get: offset 0 is the newest message,
        /// and the page comes newest first too.
        /// </summary>
        public async Task<List<MessageDto>> GetMessagesForChat(long chatId, long offset, long limit)
        {
            SQLiteAsyncConnection db = await GetConnection().ConfigureAwait(false);
            List<MessageTable> messages = await db.QueryAsync<MessageTable>("SELECT * FROM Message WHERE chatId = ? ORDER BY timestamp DESC, messageId DESC LIMIT ? OFFSET ?", chatId, limit, offset).ConfigureAwait(false);
            // Grouping needs each message's predecessor, so the page is converted oldest first.
            messages.Reverse();
            List<MessageDto> messageDtos = CreateMessageDtos(messages);
            messageDtos.Reverse();
            return messageDtos;
        }

        /// <summary>
        /// The newest limit messages older than lastTimeStamp, returned oldest first: the message
        /// page puts them in front of the ones it shows.
        /// </summary>
        public async Task<List<MessageDto>> GetMessagesForChatTimeStamp(long chatId, long lastTimeStamp, long limit)
        {
            SQLiteAsyncConnection db = await GetConnection().ConfigureAwait(false);
            List<MessageTable> messages = await db.QueryAsync<MessageTable>("SELECT * FROM Message WHERE chatId = ? AND timestamp < ? ORDER BY timestamp DESC, messageId DESC LIMIT ?", chatId, lastTimeStamp, limit).ConfigureAwait(false);
            messages.Reverse();
            return CreateMessageDtos(messages);
        }

        /// <summary>
        /// Takes the messages oldest first and hands each one its predecessor, which decides avatar
        /// and detail line.
        /// </summary>
        private static List<MessageDto> CreateMessageDtos(List<MessageTable> messages)
        {
            List<MessageDto> messageDtos = new List<MessageDto>();
            MessageTable vorgaenger = null;
            foreach (MessageTable message in messages)
            {
                messageDtos.Add(SqliteDtoFactory.Create(message, vorgaenger));
                vorgaenger = message;
            }
            return messageDtos;
        }

        /// <summary>
        /// One response holds the messages of one chat, so all are stored under chatId. With
        /// checkDeleted the list is complete, and the chat's other stored messages are dropped.
        /// </summary>
        public async Task saveMessageDtos(List<MessageDto> messageDtos, long chatId, bool checkDeleted)
        {
            if (messageDtos == null)
            {
                return;
            }
            List<MessageTable> messages = messageDtos.Where(m => m != null).Select(m => SqliteEntityFactory.Create(m)).ToList();
            foreach (MessageTable message in messages)
            {
                message.chatId = chatId;
            }
            await RunInTransaction(conn =>
            {
                foreach (MessageTable message in messages)
                {
                    conn.InsertOrReplace(message);
                }
                if (checkDeleted)
                {
                    HashSet<long> gelistet = new HashSet<long>(messages.Select(m => m.messageId));
                    foreach (long messageId in conn.QueryScalars<long>("SELECT messageId FROM Message WHERE chatId = ?", chatId))
                    {
                        if (!gelistet.Contains(messageId))
                        {
                            conn.Delete<MessageTable>(messageId);
                        }
                    }
                }
            }).ConfigureAwait(false);
        }

        public async Task saveMessageDto(MessageDto messageDto)
        {
            if (messageDto == null)
            {
                return;
            }
            SQLiteAsyncConnection db = await GetConnection().ConfigureAwait(false);
            await db.InsertOrReplaceAsync(SqliteEntityFactory.Create(messageDto)).ConfigureAwait(false);
        }

        /// <summary>
        /// chat.messages.update changes messages already stored (e.g. their status); a message not
        /// stored here is left out.
        /// </summary>
        public async Task updateMessagesForChat(List<MessageDto> messageDtos)
        {
            if (messageDtos == null)
            {
                return;
            }
            List<MessageTable> messages = messageDtos.Where(m => m != null).Select(m => SqliteEntityFactory.Create(m)).ToList();
            await RunInTransaction(conn =>
            {
                foreach (MessageTable message in messages)
                {
                    conn.Update(message);
                }
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// Only the server's messages; unsent ones stay until the server has them.
        /// </summary>
        public async Task deleteMessagesForChat(long chatId)
        {
            SQLiteAsyncConnection db = await GetConnection().ConfigureAwait(false);
            await db.ExecuteAsync("DELETE FROM Message WHERE chatId = ?", chatId).ConfigureAwait(false);
        }
        #endregion

        #region Offline messages
        /// <summary>
        /// Unsent messages are kept apart from the server's, keyed by their tmpId, because they have
        /// no messageId yet.
        /// </summary>
        public async Task SaveOfflineMessageDto(MessageDto messageDto)
        {
            if (messageDto == null)
            {
                return;
            }
            SQLiteAsyncConnection db = await GetConnection().ConfigureAwait(false);
            await db.InsertOrReplaceAsync(SqliteEntityFactory.CreateOfflineMessage(messageDto)).ConfigureAwait(false);
        }

        /// <summary>
        /// Callers pass the tmpId of every incoming message; most have none, which removes nothing.
        /// </summary>
        public async Task DeleteOfflineMessageByTmpId(string tmpId)
        {
            if (string.IsNullOrEmpty(tmpId))
            {
                return;
            }
            SQLiteAsyncConnection db = await GetConnection().ConfigureAwait(false);
            await db.DeleteAsync<OfflineMessageTable>(tmpId).ConfigureAwait(false);
        }

        /// <summary>
        /// All unsent messages of all chats, oldest first, the order they are sent again in.
        /// </summary>
        public async Task<List<MessageDto>> GetOfflineMessages()
        {
            SQLiteAsyncConnection db = await GetConnection().ConfigureAwait(false);
            List<OfflineMessageTable> messages = await db.QueryAsync<OfflineMessageTable>("SELECT * FROM OfflineMessage ORDER BY Timestamp").ConfigureAwait(false);
            return messages.Select(m => SqliteDtoFactory.Create(m)).ToList();
        }

        public async Task<List<MessageDto>> GetOfflineMessagesTimeStamp(long chatId, long timeStamp, long limit)
        {
            SQLiteAsyncConnection db = await GetConnection().ConfigureAwait(false);
            List<OfflineMessageTable> messages = await db.QueryAsync<OfflineMessageTable>("SELECT * FROM OfflineMessage WHERE ChatId = ? AND Timestamp < ? ORDER BY Timestamp DESC LIMIT ?", chatId, timeStamp, limit).ConfigureAwait(false);
            messages.Reverse();
            return messages.Select(m => SqliteDtoFactory.Create(m)).ToList();
        }
        #endregion

        #region Users
        public async Task<List<UserDto>> getAllUsers()
        {
            SQLiteAsyncConnection db = await GetConnection().ConfigureAwait(false);
            List<UserTable> users = await db.QueryAsync<UserTable>("SELECT * FROM \"User\" ORDER BY lastName COLLATE NOCASE, firstName COLLATE NOCASE").ConfigureAwait(false);
            return users.Select(u => SqliteDtoFactory.Create(u)).ToList();
        }

        /// <summary>
        /// Matches the display name or first or last name, ignoring case as the pages' own
        /// filters do.
        /// </summary>
        public async Task<List<UserDto>> getUsersByName(string name)
        {
            SQLiteAsyncConnection db = await GetConnection().ConfigureAwait(false);
            string muster = "%" + name + "%";
            List<UserTable> users = await db.QueryAsync<UserTable>("SELECT * FROM \"User\" WHERE name LIKE ? OR firstName LIKE ? OR lastName LIKE ? OR (firstName || ' ' || lastName) LIKE ? ORDER BY lastName COLLATE NOCASE, firstName COLLATE NOCASE", muster, muster, muster, muster).ConfigureAwait(false);
            return users.Select(u => SqliteDtoFactory.Create(u)).ToList();
        }

        /// <summary>
        /// userQuerpruefen marks the complete user list (chat.users.get): users not in it are
        /// dropped. A partial update passes false and only stores what it has.
        /// </summary>
        public async Task saveUserDtos(List<UserDto> userDtos, bool userQuerpruefen)
        {
            if (userDtos == null)
            {
                return;
            }
            List<UserTable> users = userDtos.Where(u => u != null).Select(u => SqliteEntityFactory.Create(u)).ToList();
            await RunInTransaction(conn =>
            {
                foreach (UserTable user in users)
                {
                    conn.InsertOrReplace(user);
                }
                if (userQuerpruefen)
                {
                    HashSet<string> gelistet = new HashSet<string>(users.Select(u => u.openId));
                    foreach (string openId in conn.QueryScalars<string>("SELECT openId FROM \"User\""))
                    {
                        if (!gelistet.Contains(openId))
                        {
                            conn.Delete<UserTable>(openId);
                        }
                    }
                }
            }).ConfigureAwait(false);
        }

        public async Task saveUserDto(UserDto userDto)
        {
            if (userDto == null)
            {
                return;
            }
            SQLiteAsyncConnection db = await GetConnection().ConfigureAwait(false);
            await db.InsertOrReplaceAsync(SqliteEntityFactory.Create(userDto)).ConfigureAwait(false);
        }

        public async Task DeleteUserDto(string id)
        {
            if (string.IsNullOrEmpty(id))
            {
                return;
            }
            SQLiteAsyncConnection db = await GetConnection().ConfigureAwait(false);
            await db.DeleteAsync<UserTable>(id).ConfigureAwait(false);
        }

        /// <summary>
        /// The caller passes the author's openId, the key of the stored users.
        /// </summary>
        public async Task<UserDto> GetUserForComment(string UserId)
        {
            SQLiteAsyncConnection db = await GetConnection().ConfigureAwait(false);
            UserTable user = string.IsNullOrEmpty(UserId) ? null : await db.FindAsync<UserTable>(UserId).ConfigureAwait(false);
            return SqliteDtoFactory.Create(user);
        }
        #endregion

        #region Clients
        public async Task<List<KlientDto>> getKlienten()
        {
            SQLiteAsyncConnection db = await GetConnection().ConfigureAwait(false);
            List<KlientTable> klienten = await db.QueryAsync<KlientTable>("SELECT * FROM Klient ORDER BY nachname COLLATE NOCASE, vorname COLLATE NOCASE").ConfigureAwait(false);
            return klienten.Select(k => SqliteDtoFactory.Create(k)).ToList();
        }

        /// <summary>
        /// A missing client gives an empty KlientDto, as SqliteDtoFactory does for a null row.
        /// </summary>
        public async Task<KlientDto> getKlient(long klientId)
        {
            SQLiteAsyncConnection db = await GetConnection().ConfigureAwait(false);
            KlientTable klient = await db.FindAsync<KlientTable>(klientId).ConfigureAwait(false);
            return SqliteDtoFactory.Create(klient);
        }

        public async Task saveKlientDtos(List<KlientDto> klientDtos)
        {
            if (klientDtos == null)
            {
                return;
            }
            List<KlientTable> klienten = klientDtos.Where(k => k != null).Select(k => SqliteEntityFactory.Create(k)).ToList();
            await RunInTransaction(conn =>
            {
                foreach (KlientTable klient in klienten)
                {
                    conn.InsertOrReplace(klient);
                }
            }).ConfigureAwait(false);
        }

        public async Task saveKlientDto(KlientDto klientDto)
        {
            if (klientDto == null)
            {
                return;
            }
            SQLiteAsyncConnection db = await GetConnection().ConfigureAwait(false);
            await db.InsertOrReplaceAsync(SqliteEntityFactory.Create(klientDto)).ConfigureAwait(false);
        }
        #endregion

        #region Tours
        public async Task<List<TourDto>> GetTouren()
        {
            SQLiteAsyncConnection db = await GetConnection().ConfigureAwait(false);
            List<TourTable> touren = await db.Table<TourTable>().ToListAsync().ConfigureAwait(false);
            return touren.Select(t => SqliteDtoFactory.Create(t)).ToList();
        }

        /// <summary>
        /// With checkDeleted the list holds all current tours, and the others are dropped.
        /// </summary>
        public async Task SaveTourDtos(List<TourDto> tourDtos, bool checkDeleted)
        {
            if (tourDtos == null)
            {
                return;
            }
            List<TourTable> touren = tourDtos.Where(t => t != null).Select(t => SqliteEntityFactory.Create(t)).ToList();
            await RunInTransaction(conn =>
            {
                foreach (TourTable tour in touren)
                {
                    conn.InsertOrReplace(tour);
                }
                if (checkDeleted)
                {
                    HashSet<long> gelistet = new HashSet<long>(touren.Select(t => t.tourId));
                    foreach (long tourId in conn.QueryScalars<long>("SELECT tourId FROM Tour"))
                    {
                        if (!gelistet.Contains(tourId))
                        {
                            conn.Delete<TourTable>(tourId);
                        }
                    }
                }
            }).ConfigureAwait(false);
        }

        public async Task<bool> DeleteTourDtos()
        {
            SQLiteAsyncConnection db = await GetConnection().ConfigureAwait(false);
            await db.DeleteAllAsync<TourTable>().ConfigureAwait(false);
            return true;
        }
        #endregion

        #region Webservicelog
        /// <summary>
        /// The sync point of the chat list (logid 0) or of one chat (its chatId); without one the
        /// entry is empty, lastRefreshDate 0.
        /// </summary>
        public async Task<WebservicelogDto> getWebservicelog(long chatId)
        {
            SQLiteAsyncConnection db = await GetConnection().ConfigureAwait(false);
            WebservicelogTable webservicelog = await db.FindAsync<WebservicelogTable>(chatId).ConfigureAwait(false);
            return SqliteDtoFactory.Create(webservicelog);
        }

        public async Task updateWebservicelog(long chatId, long lastRefreshDate)
        {
            SQLiteAsyncConnection db = await GetConnection().ConfigureAwait(false);
            await db.InsertOrReplaceAsync(new WebservicelogTable { logid = chatId, lastRefreshDate = lastRefreshDate }).ConfigureAwait(false);
        }

        /// <summary>
        /// Drops every sync point, so the next period requests fetch everything again.
        /// </summary>
        public async Task<bool> deleteWebserviceLog()
        {
            SQLiteAsyncConnection db = await GetConnection().ConfigureAwait(false);
            await db.DeleteAllAsync<WebservicelogTable>().ConfigureAwait(false);
            return true;
        }
        #endregion

        #region Userservice
        /// <summary>
        /// The device's guid is kept in a single row; without one the entry is empty.
        /// </summary>
        public async Task<UserserviceDto> getUserserviceDto()
        {
            SQLiteAsyncConnection db = await GetConnection().ConfigureAwait(false);
            UserserviceTable userservice = await db.Table<UserserviceTable>().FirstOrDefaultAsync().ConfigureAwait(false);
            return SqliteDtoFactory.Create(userservice);
        }

        public async Task updateUserservice(string guid)
        {
            SQLiteAsyncConnection db = await GetConnection().ConfigureAwait(false);
            UserserviceTable userservice = await db.Table<UserserviceTable>().FirstOrDefaultAsync().ConfigureAwait(false);
            if (userservice == null)
            {
                userservice = new UserserviceTable { id = 1 };
            }
            userservice.guid = guid;
            await db.InsertOrReplaceAsync(userservice).ConfigureAwait(false);
        }
        #endregion

        #region News
        public async Task SaveNewsDtos(List<NewsDto> newsDtos)
        {
            if (newsDtos == null)
            {
                return;
            }
            List<NewsTable> news = newsDtos.Where(n => n != null).Select(n => SqliteEntityFactory.Create(n)).ToList();
            await RunInTransaction(conn =>
            {
                foreach (NewsTable eintrag in news)
                {
                    conn.InsertOrReplace(eintrag);
                }
            }).ConfigureAwait(false);
        }

        public async Task SaveNewsDto(NewsDto newsDto)
        {
            if (newsDto == null)
            {
                return;
            }
            SQLiteAsyncConnection db = await GetConnection().ConfigureAwait(false);
            await db.InsertOrReplaceAsync(SqliteEntityFactory.Create(newsDto)).ConfigureAwait(false);
        }

        /// <summary>
        /// Newest first by CreatedAt, compared as text as the news page sorts it.
        /// </summary>
        public async Task<List<NewsDto>> GetAllNewsForOrganisation(string organisationId)
        {
            SQLiteAsyncConnection db = await GetConnection().ConfigureAwait(false);
            List<NewsTable> news = await db.QueryAsync<NewsTable>("SELECT * FROM News WHERE OrganisationId = ? ORDER BY CreatedAt DESC", organisationId).ConfigureAwait(false);
            return news.Select(n => SqliteDtoFactory.Create(n)).ToList();
        }

        /// <summary>
        /// The title of the organisation's newest news, or null when none is stored.
        /// </summary>
        public async Task<string> GetLatestNewsTitle(string organisationId)
        {
            SQLiteAsyncConnection db = await GetConnection().ConfigureAwait(false);
            return await db.ExecuteScalarAsync<string>("SELECT Title FROM News WHERE OrganisationId = ? ORDER BY CreatedAt DESC LIMIT 1", organisationId).ConfigureAwait(false);
        }

        /// <summary>
        /// The set is all comments of its news, so that news' other stored comments are dropped.
        /// </summary>
        public async Task SaveAllCommentsForNews(AllCommentsForNewsDto allCommentsForNewsDto)
        {
            if (allCommentsForNewsDto?.AllCommentsOfNews == null)
            {
                return;
            }
            List<NewsCommentTable> comments = allCommentsForNewsDto.AllCommentsOfNews.Where(c => c != null).Select(c => SqliteEntityFactory.Create(c)).ToList();
            await RunInTransaction(conn =>
            {
                HashSet<string> gelistet = new HashSet<string>(comments.Select(c => c.Id));
                foreach (string newsId in comments.Select(c => c.NewsId).Where(n => n != null).Distinct())
                {
                    foreach (string commentId in conn.QueryScalars<string>("SELECT Id FROM NewsComment WHERE NewsId = ?", newsId))
                    {
                        if (!gelistet.Contains(commentId))
                        {
                            conn.Delete<NewsCommentTable>(commentId);
                        }
                    }
                }
                foreach (NewsCommentTable comment in comments)
                {
                    conn.InsertOrReplace(comment);
                }
            }).ConfigureAwait(false);
        }

        public async Task<List<NewsCommentDto>> GetAllCommentsForNewsLocal(string newsId)
        {
            SQLiteAsyncConnection db = await GetConnection().ConfigureAwait(false);
            List<NewsCommentTable> comments = await db.QueryAsync<NewsCommentTable>("SELECT * FROM NewsComment WHERE NewsId = ?", newsId).ConfigureAwait(false);
            return comments.Select(c => SqliteDtoFactory.Create(c)).ToList();
        }

        public async Task SaveCommentDto(NewsCommentDto newComment)
        {
            if (newComment == null)
            {
                return;
            }
            SQLiteAsyncConnection db = await GetConnection().ConfigureAwait(false);
            await db.InsertOrReplaceAsync(SqliteEntityFactory.Create(newComment)).ConfigureAwait(false);
        }
        #endregion

        #region Database
        /// <summary>
        /// Empties every table (logout, change of user or organisation). The file and the shared
        /// connection stay, so other instances keep working.
        /// </summary>
        public async Task<bool> deleteDatabase()
        {
            await RunInTransaction(conn =>
            {
                conn.DeleteAll<UserTable>();
                conn.DeleteAll<CalrerelUserTable>();
                conn.DeleteAll<ChatTable>();
                conn.DeleteAll<MessageTable>();
                conn.DeleteAll<OfflineMessageTable>();
                conn.DeleteAll<KlientTable>();
                conn.DeleteAll<TourTable>();
                conn.DeleteAll<WebservicelogTable>();
                conn.DeleteAll<NewsTable>();
                conn.DeleteAll<NewsCommentTable>();
                conn.DeleteAll<SequenceTable>();
                conn.DeleteAll<UserserviceTable>();
            }).ConfigureAwait(false);
            await SendBadgeCount().ConfigureAwait(false);
            return true;
        }
        #endregion
    }
}
