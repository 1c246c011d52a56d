/*
 * Passes every local-storage call to one SQLite helper, taken from the toolkit's dependency
 * service when the object is built and shared by all methods. Most methods await the helper inside
 * a try block, log the message and exception through the logger, and then return a fixed fallback:
 * 0, false, an empty list or a new empty object. A few calls have no try block at all: getDbPath,
 * getKlienten, saveKlientDtos and SaveTourDtos. updateMessagesForChat logs and then rethrows.
 * Apart from that the class adds no logic: arguments go to the helper unchanged and its results
 * come back unchanged, so filtering, paging and matching depend entirely on the helper.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Mitaro3Toolkit;

namespace One
{
    /// <summary>
    /// Wraps the SQLite helper so that almost every failure is logged and turned into a default
    /// result instead of an exception.
    /// </summary>
    public class SqliteLocalDataManager : ILocalDataManager
    {
        /// <summary>
        /// Set once in the constructor and never reassigned, so every call in this class goes to
        /// the same helper instance.
        /// </summary>
        private ISqliteHelper db;

        /// <summary>
        /// Every catch block writes the exception message plus the exception object here before it
        /// returns a fallback or rethrows.
        /// </summary>
        private IMitaroLogger _mitaroLogger;

        public SqliteLocalDataManager(IMitaroLogger mitaroLogger)
        {
            _mitaroLogger = mitaroLogger;
            // The helper is looked up here rather than passed in, so the implementation registered
            // when this object is created is the one kept for its whole lifetime.
            db = Mitaro3Toolkit.DependencyServiceManager.DependencyService.Get<ISqliteHelper>();
        }


        /// <summary>
        /// Returns 0 on failure, which looks the same as a chat with no messages.
        /// </summary>
        public async Task<int> GetCountMessagesForChat(long chatId)
        {
            try
            {
                // The await must sit inside the try: the helper's faulted task throws at the
                // await, and that is where the catch can see it. Returning the task without
                // awaiting would let the failure skip the logging.
                return await db.GetCountMessagesForChat(chatId);
            }
            catch (Exception e)
            {
                _mitaroLogger.Error(e.Message, e);
            }

            // Reached only after the catch has run, because a successful call has already returned
            // above.
            return 0;
        }

        /// <summary>
        /// On failure an empty list is returned, so an error looks like an empty store to the
        /// caller.
        /// </summary>
        public async Task<List<ChatDto>> getAllChats()
        {
            try
            {
                // Whatever list the helper returns is passed on as it is, with no copy or sorting
                // here.
                return await db.getAllChats();
            }
            catch (Exception e)
            {
                _mitaroLogger.Error(e.Message, e);
            }

            // A new list is built on every failure, so no caller shares or changes the same
            // fallback instance.
            return new List<ChatDto>();
        }

        public async Task<List<ChatDto>> getArchivedChats()
        {
            try
            {
                // Archived chats come from their own helper query; this class applies no archive
                // filter of its own.
                return await db.getArchivedChats();
            }
            catch (Exception e)
            {
                _mitaroLogger.Error(e.Message, e);
            }

            return new List<ChatDto>();
        }
        
        public async Task<List<ChatDto>> getArchivedChatsByName(string name)
        {
            try
            {
                // The name is passed unchanged, so what counts as a match depends on the helper.
                return await db.getArchivedChatsByName(name);
            }
            catch (Exception e)
            {
                _mitaroLogger.Error(e.Message, e);
            }

            return new List<ChatDto>();
        }


        public async Task<List<UserDto>> getAllUsers()
        {
            try
            {
                // Same pattern as the chat queries: the helper's list on success, a fresh empty
                // list after logging on failure.
                return await db.getAllUsers();
            }
            catch (Exception e)
            {
                _mitaroLogger.Error(e.Message, e);
            }

            return new List<UserDto>();
        }
        
        public async Task<List<UserDto>> getUsersByName(string name)
        {
            try
            {
                // The name goes to the helper unchanged, just as in the chat search.
                return await db.getUsersByName(name);
            }
            catch (Exception e)
            {
                _mitaroLogger.Error(e.Message, e);
            }

            return new List<UserDto>();
        }

        public async Task<List<ChatDto>> getChatsByName(string name)
        {
            try
            {
                // Only the helper decides whether archived chats are included in this search; this
                // method adds nothing.
                return await db.getChatsByName(name);
            }
            catch (Exception e)
            {
                _mitaroLogger.Error(e.Message, e);
            }

            return new List<ChatDto>();
        }

        public async Task<List<MessageDto>> getAllMessagesForChat(long chatId)
        {
            try
            {
                // Loads all stored messages for the chat with no paging; the next two methods
                // limit the result.
                return await db.getAllMessagesForChat(chatId);
            }
            catch (Exception e)
            {
                _mitaroLogger.Error(e.Message, e);
            }

            return new List<MessageDto>();
        }

        public async Task<List<MessageDto>> GetMessagesForChat(long chatId, long offset, long limit)
        {
            try
            {
                // Offset and limit go to the helper unchanged, so paging follows the helper's
                // rules. For example, offset 20 with limit 20 asks for the third block of 20.
                return await db.GetMessagesForChat(chatId, offset, limit);
            }
            catch (Exception e)
            {
                _mitaroLogger.Error(e.Message, e);
            }

            return new List<MessageDto>();
        }

        public async Task<List<MessageDto>> GetMessagesForChatTimeStamp(long chatId, long lastTimeStamp, long limit)
        {
            try
            {
                // Pages by the last timestamp seen instead of by a row offset, so rows added
                // earlier do not shift the next page.
                return await db.GetMessagesForChatTimeStamp(chatId, lastTimeStamp, limit);
            }
            catch (Exception e)
            {
                _mitaroLogger.Error(e.Message, e);
            }

            return new List<MessageDto>();
        }

        /// <summary>
        /// On failure a new, empty log entry is returned instead of null.
        /// </summary>
        public async Task<WebservicelogDto> getWebservicelog(long chatId)
        {
            try
            {
                // On failure the fallback below is an empty object, so callers cannot use a null
                // check to tell a missing log from a failed read.
                return await db.getWebservicelog(chatId);
            }
            catch (Exception e)
            {
                _mitaroLogger.Error(e.Message, e);
            }

            return new WebservicelogDto();
        }

        public async Task<List<TourDto>> GetTouren()
        {
            try
            {
                return await db.GetTouren();
            }
            catch (Exception e)
            {
                _mitaroLogger.Error(e.Message, e);
            }

            return new List<TourDto>();
        }

        /// <summary>
        /// Errors are logged and swallowed, so callers never learn that the refresh date was not
        /// stored.
        /// </summary>
        public async Task updateWebservicelog(long chatId, long lastRefreshDate)
        {
            try
            {
                // The refresh time is stored per chat through the helper; this method returns
                // nothing to confirm the write.
                await db.updateWebservicelog(chatId, lastRefreshDate);
            }
            catch (Exception e)
            {
                _mitaroLogger.Error(e.Message, e);
            }
        }

        public async Task saveChatDtos(List<ChatDto> chatDtos, bool checkDeleted)
        {
            try
            {
                // The catch swallows errors, so this task finishes normally even when the write
                // fails. This is why a caller can drop it without an unobserved exception.
                await db.saveChatDtos(chatDtos, checkDeleted);
            }
            catch (Exception e)
            {
                _mitaroLogger.Error(e.Message, e);
            }
        }

        public async Task saveMessageDtos(List<MessageDto> messageDtos, long chatId, bool checkDeleted)
        {
            try
            {
                // The chat ID and the checkDeleted flag go to the helper unchanged.
                await db.saveMessageDtos(messageDtos, chatId, checkDeleted);
            }
            catch (Exception e)
            {
                _mitaroLogger.Error(e.Message, e);
            }
        }

        public async Task saveUserDtos(List<UserDto> userDtos, bool userQuerpruefen)
        {
            try
            {
                // The userQuerpruefen flag goes to the helper unchanged.
                await db.saveUserDtos(userDtos, userQuerpruefen);
            }
            catch (Exception e)
            {
                _mitaroLogger.Error(e.Message, e);
            }
        }

        public async Task saveChatDto(ChatDto chatDto)
        {
            try
            {
                // Writes a single chat; errors are logged and not passed on.
                await db.saveChatDto(chatDto);
            }
            catch (Exception e)
            {
                _mitaroLogger.Error(e.Message, e);
            }
        }

        public async Task saveMessageDto(MessageDto messageDto)
        {
            try
            {
                // Writes a single message; errors are logged and not passed on.
                await db.saveMessageDto(messageDto);
            }
            catch (Exception e)
            {
                _mitaroLogger.Error(e.Message, e);
            }
        }

        /// <summary>
        /// Keeps a message that could not be sent yet; it is later found by its temporary ID.
        /// </summary>
        public async Task SaveOfflineMessageDto(MessageDto messageDto)
        {
            try
            {
                // Offline messages use their own helper call, separate from saveMessageDto.
                await db.SaveOfflineMessageDto(messageDto);
            }
            catch (Exception e)
            {
                _mitaroLogger.Error(e.Message, e);
            }
        }
        
        /// <summary>
        /// Removes the offline copy by the temporary ID given when it was saved.
        /// </summary>
        public async Task DeleteOfflineMessageByTmpId(string tmpId)
        {
            try
            {
                // The tmpId must match the one stored with SaveOfflineMessageDto.
                await db.DeleteOfflineMessageByTmpId(tmpId);
            }
            catch (Exception e)
            {
                _mitaroLogger.Error(e.Message, e);
            }
        }

        public async Task deleteChat(long chatId)
        {
            try
            {
                // Removes the chat by its ID. Messages have their own delete method,
                // deleteMessagesForChat.
                await db.deleteChat(chatId);
            }
            catch (Exception e)
            {
                _mitaroLogger.Error(e.Message, e);
            }
        }

        public async Task deleteMessagesForChat(long chatId)
        {
            try
            {
                // Failures are logged only, so callers cannot tell whether any messages were
                // removed.
                await db.deleteMessagesForChat(chatId);
            }
            catch (Exception e)
            {
                _mitaroLogger.Error(e.Message, e);
            }
        }

        /// <summary>
        /// Unlike the other writes, this logs and then rethrows, so callers must handle failures.
        /// </summary>
        public async Task updateMessagesForChat(List<MessageDto> messageDtos)
        {
            try
            {
                await db.updateMessagesForChat(messageDtos);
            }
            catch (Exception e)
            {
                _mitaroLogger.Error(e.Message, e);
                // A bare throw keeps the original stack trace. Writing "throw e" would reset the
                // trace to this line.
                throw;
            }
        }

        /// <summary>
        /// Returns a new, empty ChatDto on failure, so callers get an object, not null.
        /// </summary>
        public async Task<ChatDto> getChatById(long chatId)
        {
            try
            {
                // If the helper fails, callers get the empty ChatDto below, with default field
                // values, instead of an exception.
                return await db.getChatById(chatId);
            }
            catch (Exception e)
            {
                _mitaroLogger.Error(e.Message, e);
            }

            return new ChatDto();
        }

        /// <summary>
        /// False means either the helper reported failure or an exception was logged.
        /// </summary>
        public async Task<bool> deleteDatabase()
        {
            try
            {
                // Passes on the helper's own true or false; the false below only covers the
                // exception case.
                return await db.deleteDatabase();
            }
            catch (Exception e)
            {
                _mitaroLogger.Error(e.Message, e);
            }

            return false;
        }

        public async Task<bool> deleteWebserviceLog()
        {
            try
            {
                // Same rule as deleteDatabase: false stands for a reported failure or a logged
                // exception.
                return await db.deleteWebserviceLog();
            }
            catch (Exception e)
            {
                _mitaroLogger.Error(e.Message, e);
            }

            return false;
        }

        public string getDbPath()
        {
            // Runs synchronously with no try block, so any error from the helper reaches the
            // caller directly.
            return db.getDbPath();
        }

        /// <summary>
        /// Has no try/catch, so database errors reach the caller.
        /// </summary>
        public async Task<List<KlientDto>> getKlienten()
        {
            // Any exception from this await goes straight to the caller, unlike getKlient below.
            return await db.getKlienten();
        }

        public async Task<KlientDto> getKlient(long klientId)
        {
            try
            {
                // On failure an empty KlientDto is returned, just as getChatById returns an empty
                // ChatDto.
                return await db.getKlient(klientId);
            }
            catch (Exception e)
            {
                _mitaroLogger.Error(e.Message, e);
            }

            return new KlientDto();
        }

        /// <summary>
        /// No try/catch here, so failures from the helper propagate.
        /// </summary>
        public async Task saveKlientDtos(List<KlientDto> klientDtos)
        {
            // Callers must handle failures themselves, since nothing here logs them.
            await db.saveKlientDtos(klientDtos);
        }

        public async Task saveKlientDto(KlientDto klientDto)
        {
            try
            {
                // Unlike saveKlientDtos above, the single-client save logs and swallows errors.
                await db.saveKlientDto(klientDto);
            }
            catch (Exception e)
            {
                _mitaroLogger.Error(e.Message, e);
            }
        }

        /// <summary>
        /// No try/catch here; exceptions from the helper go to the caller.
        /// </summary>
        public async Task SaveTourDtos(List<TourDto> tourDtos, bool checkDeleted)
        {
            await db.SaveTourDtos(tourDtos, checkDeleted);
        }

        /// <summary>
        /// Returns false from the catch, so errors and an unsuccessful delete look alike.
        /// </summary>
        public async Task<bool> DeleteTourDtos()
        {
            try
            {
                // The catch returns false itself, so this is the same as the shared fallback used
                // in the other bool methods.
                return await db.DeleteTourDtos();
            }
            catch (Exception e)
            {
                _mitaroLogger.Error(e.Message, e);
                return false;
            }
        }

        public async Task<UserserviceDto> getUserserviceDto()
        {
            try
            {
                // On failure the caller gets a new UserserviceDto with default values instead of
                // null.
                return await db.getUserserviceDto();
            }
            catch (Exception e)
            {
                _mitaroLogger.Error(e.Message, e);
            }

            return new UserserviceDto();
        }

        public async Task updateUserservice(string guid)
        {
            try
            {
                // The guid string goes to the helper unchanged.
                await db.updateUserservice(guid);
            }
            catch (Exception e)
            {
                _mitaroLogger.Error(e.Message, e);
            }
        }

        public async Task deleteChatDtos(List<ChatDto> chatDtos)
        {
            try
            {
                // This method's name differs from the helper's: it forwards to db.deleteChats with
                // the same list.
                await db.deleteChats(chatDtos);
            }
            catch (Exception e)
            {
                _mitaroLogger.Error(e.Message, e);
            }
        }

        public async Task<List<MessageDto>> GetOfflineMessages()
        {
            try
            {
                // Reads every stored offline message, with no chat filter and no limit.
                return await db.GetOfflineMessages();
            }
            catch (Exception e)
            {
                _mitaroLogger.Error(e.Message, e);
            }
            
            return new List<MessageDto>();
        }

        public async Task<List<MessageDto>> GetOfflineMessagesTimeStamp(long chatId, long lastTimeStamp, long limit)
        {
            try
            {
                // Offline messages for one chat, paged by timestamp and limit in the same way as
                // GetMessagesForChatTimeStamp.
                return await db.GetOfflineMessagesTimeStamp(chatId, lastTimeStamp, limit);
            }
            catch (Exception e)
            {
                _mitaroLogger.Error(e.Message, e);
            }
            
            return new List<MessageDto>();
            
        }

        public async Task saveUserDto(UserDto userDto)
        {
            try
            {
                // Saves a single user; a failure is logged and the task still completes normally.
                await db.saveUserDto(userDto);
            }
            catch (Exception e)
            {
                _mitaroLogger.Error(e.Message, e);
            }
        }
        
        public async Task DeleteUserDto(string id)
        {
            try
            {
                // Users are deleted by a string ID, unlike the numeric IDs used for chats and
                // clients.
                await db.DeleteUserDto(id);
            }
            catch (Exception e)
            {
                _mitaroLogger.Error(e.Message, e);
            }
        }
    }
}
