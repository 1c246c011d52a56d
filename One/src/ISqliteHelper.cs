/*
 * Async storage contract for chats, archived chats, messages, offline messages, users, Klient
 * records, tours, the webservice log and the userservice record. It also stores news per
 * organisation and comments per news item. Reads return lists or single DTOs, while writes return
 * a plain Task. deleteDatabase, deleteWebserviceLog and DeleteTourDtos return a bool, and
 * getDbPath is the only synchronous member. ILocalDataManager declares the same non-news members,
 * naming the bulk chat delete deleteChatDtos.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace One
{
    public interface ISqliteHelper
    {
        Task<int> GetCountMessagesForChat(long chatId);
        Task<List<ChatDto>> getAllChats();
        Task<List<ChatDto>> getArchivedChats();
        Task<List<ChatDto>> getArchivedChatsByName(string name);
        Task saveChatDtos(List<ChatDto> chatDtos, bool checkDeleted);
        Task<List<UserDto>> getAllUsers();
        Task<List<UserDto>> getUsersByName(string name);
        Task<List<ChatDto>> getChatsByName(string name);

        Task<List<MessageDto>> getAllMessagesForChat(long chatId);
        /// <summary>
        /// There are two paging forms. This one takes an offset and limit, and the next one takes a
        /// timestamp and limit.
        /// </summary>
        Task<List<MessageDto>> GetMessagesForChat(long chatId, long offset, long limit);
        Task<List<MessageDto>> GetMessagesForChatTimeStamp(long chatId, long lastTimeStamp, long limit);
        Task<List<KlientDto>> getKlienten();
        Task<KlientDto> getKlient(long klientId);
        Task<WebservicelogDto> getWebservicelog(long chatId);
        Task<List<TourDto>> GetTouren();
        Task<List<MessageDto>> GetOfflineMessages();
        /// <summary>
        /// This is the timestamp-paged read for offline messages, which have no offset form.
        /// </summary>
        Task<List<MessageDto>> GetOfflineMessagesTimeStamp(long chatId, long timeStamp, long limit);

        Task updateWebservicelog(long chatId, long lastRefreshDate);
        Task saveMessageDtos(List<MessageDto> messageDtos, long chatId, bool checkDeleted);
        Task saveUserDtos(List<UserDto> userDtos, bool userQuerpruefen);
        Task saveUserDto(UserDto userDto);
        Task DeleteUserDto(string id);
        Task saveChatDto(ChatDto chatDto);
        Task saveMessageDto(MessageDto messageDto);
        Task SaveOfflineMessageDto(MessageDto messageDto);
        /// <summary>
        /// Offline messages are deleted by the string tmpId, not by a numeric message id.
        /// </summary>
        Task DeleteOfflineMessageByTmpId(string tmpId);
        Task saveKlientDtos(List<KlientDto> klientDtos);
        Task deleteChat(long chatId);
        Task deleteMessagesForChat(long chatId);
        Task updateMessagesForChat(List<MessageDto> messageDtos);
        Task<ChatDto> getChatById(long chatId);
        /// <summary>
        /// These three deletes return a bool, unlike every other write here.
        /// </summary>
        Task<bool> deleteDatabase();
        Task<bool> deleteWebserviceLog();
        Task<bool> DeleteTourDtos();
        Task SaveTourDtos(List<TourDto> tourDtos, bool checkDeleted);
        string getDbPath();
        Task saveKlientDto(KlientDto klientDto);
        Task<UserserviceDto> getUserserviceDto();
        Task updateUserservice(string guid);
        /// <summary>
        /// This matches ILocalDataManager.deleteChatDtos in parameter and result.
        /// </summary>
        Task deleteChats(List<ChatDto> chatDtos);
        /// <summary>
        /// It takes the List&lt;NewsDto&gt; type that IWidgetRestful.GetAllNews returns.
        /// </summary>
        Task SaveNewsDtos(List<NewsDto> newsDtos);
        Task SaveNewsDto(NewsDto newsDto);
        /// <summary>
        /// News is keyed by an organisation id string, and comments by a news id string.
        /// </summary>
        Task<List<NewsDto>> GetAllNewsForOrganisation(string organisationId);
        /// <summary>
        /// It accepts the AllCommentsForNewsDto type that
        /// IWidgetRestful.GetAllCommentsForNewsRemote returns.
        /// </summary>
        Task SaveAllCommentsForNews(AllCommentsForNewsDto allCommentsForNewsDto);
        Task<List<NewsCommentDto>> GetAllCommentsForNewsLocal(string newsId);
        Task SaveCommentDto(NewsCommentDto newComment);
        Task<UserDto> GetUserForComment(string UserId);
        /// <summary>
        /// Returns one title string for an organisation rather than a DTO.
        /// </summary>
        Task<string> GetLatestNewsTitle(string organisationId);
    }
}
