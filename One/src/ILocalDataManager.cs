/*
 * Async contract for locally stored chats, archived chats, messages, offline messages, users,
 * Klient records, tours, the webservice log and the userservice record. Reads return lists or
 * single DTOs. Writes return a plain Task. Three deletes report a bool, and getDbPath is the only
 * synchronous member. Its members match ISqliteHelper's one for one, except that the bulk chat
 * delete is named deleteChatDtos here and deleteChats there. ISqliteHelper also adds news and
 * comment storage.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace One
{
    public interface ILocalDataManager
    {
        Task<int> GetCountMessagesForChat(long chatId);
        Task<List<ChatDto>> getAllChats();
        Task<List<ChatDto>> getArchivedChats();
        Task<List<UserDto>> getAllUsers();
        Task<List<UserDto>> getUsersByName(string name);
        Task<List<ChatDto>> getChatsByName(string name);
        Task<List<ChatDto>> getArchivedChatsByName(string name);
        Task<List<KlientDto>> getKlienten();
        Task<KlientDto> getKlient(long klientId);

        Task<List<MessageDto>> getAllMessagesForChat(long chatId);
        /// <summary>
        /// Messages are read in pages in two ways: here by offset plus limit, and in the next
        /// method by a timestamp plus limit.
        /// </summary>
        Task<List<MessageDto>> GetMessagesForChat(long chatId, long offset, long limit);
        Task<List<MessageDto>> GetMessagesForChatTimeStamp(long chatId, long lastTimeStamp, long limit);
        Task<WebservicelogDto> getWebservicelog(long chatId);
        Task<List<TourDto>> GetTouren();
        Task<List<MessageDto>> GetOfflineMessages();
        /// <summary>
        /// Offline messages page by timestamp and limit only. No offset form exists for them.
        /// </summary>
        Task<List<MessageDto>> GetOfflineMessagesTimeStamp(long chatId, long lastTimeStamp, long limit);

        Task updateWebservicelog(long chatId, long lastRefreshDate);
        Task saveChatDtos(List<ChatDto> chatDtos, bool checkDeleted);
        Task saveMessageDtos(List<MessageDto> messageDtos, long chatId, bool checkDeleted);
        Task saveUserDtos(List<UserDto> userDtos, bool userQuerpruefen);
        Task saveUserDto(UserDto userDto);
        Task DeleteUserDto(string id);
        Task saveChatDto(ChatDto chatDto);
        Task saveMessageDto(MessageDto messageDto);
        /// <summary>
        /// Offline messages are removed by a string tmpId, the same kind of value
        /// IWebsocketManager.sendTextMessage takes.
        /// </summary>
        Task SaveOfflineMessageDto(MessageDto messageDto);
        Task DeleteOfflineMessageByTmpId(string tmpId);
        Task saveKlientDtos(List<KlientDto> klientDtos);
        Task SaveTourDtos(List<TourDto> tourDtos, bool checkDeleted);

        Task deleteChat(long chatId);
        Task deleteMessagesForChat(long chatId);
        Task updateMessagesForChat(List<MessageDto> messageDtos);
        Task<ChatDto> getChatById(long chatId);
        /// <summary>
        /// Unlike the other deletes, these three report a bool result.
        /// </summary>
        Task<bool> deleteDatabase();
        Task<bool> deleteWebserviceLog();
        Task<bool> DeleteTourDtos();
        /// <summary>
        /// This is the only member here that is not awaited.
        /// </summary>
        string getDbPath();
        Task saveKlientDto(KlientDto klientDto);
        Task<UserserviceDto> getUserserviceDto();
        Task updateUserservice(string guid);
        Task deleteChatDtos(List<ChatDto> chatDtos);
    }
}
