using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Mitaro3Toolkit;
using Xunit;

namespace One.Tests
{
    /// <summary>
    /// The database folder (ONE_APPDATA) and the service locator are process-wide, so these tests
    /// run alone, after the parallel ones.
    /// </summary>
    [CollectionDefinition("SqliteLocalData", DisableParallelization = true)]
    public class SqliteLocalDataCollection
    {
    }

    /// <summary>
    /// The rules the app's callers rely on, through SqliteLocalDataManager where it has the method,
    /// else through the helper. Each test gets its own database in its own ONE_APPDATA folder.
    /// </summary>
    [Collection("SqliteLocalData")]
    public class SqliteLocalDataTests : IDisposable
    {
        private const long CHAT = 42;

        private readonly string _ordner;
        private readonly string _alterOrdner;
        private readonly IDependencyService _alterDienst;
        private readonly ChatDto _alterSelectedChat;
        private readonly FehlerLogger _logger = new FehlerLogger();
        private readonly SqliteDbHelper _db;
        private readonly SqliteLocalDataManager _manager;

        public SqliteLocalDataTests()
        {
            _alterOrdner = Environment.GetEnvironmentVariable("ONE_APPDATA");
            _ordner = Path.Combine(Path.GetTempPath(), "one-sqlite-" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("ONE_APPDATA", _ordner);
            _db = new SqliteDbHelper();

            _alterDienst = DependencyServiceManager.DependencyService;
            DependencyServiceManager.DependencyService = new Dienste(_db);
            _manager = new SqliteLocalDataManager(_logger);

            // Reading messages asks the selected chat whether it is a group chat.
            _alterSelectedChat = ChatManager.Instance.SelectedChatDto;
            ChatManager.Instance.SelectedChatDto = new ChatDto();
        }

        public void Dispose()
        {
            ChatManager.Instance.SelectedChatDto = _alterSelectedChat;
            DependencyServiceManager.DependencyService = _alterDienst;
            Environment.SetEnvironmentVariable("ONE_APPDATA", _alterOrdner);
            try
            {
                Directory.Delete(_ordner, true);
            }
            catch (IOException)
            {
            }
        }

        [Fact]
        public async Task NachrichtenSeitenweiseNeuesteZuerstUndCheckDeleted()
        {
            await _manager.saveMessageDtos(Enumerable.Range(1, 5).Select(i => Nachricht(i, i * 1000)).ToList(), CHAT, false);
            await _manager.saveMessageDtos(new List<MessageDto> { Nachricht(99, 9000) }, 7, false);

            Assert.Equal(5, await _manager.GetCountMessagesForChat(CHAT));
            Assert.Equal(new long[] { 5, 4 }, Ids(await _manager.GetMessagesForChat(CHAT, 0, 2)));
            Assert.Equal(new long[] { 3, 2 }, Ids(await _manager.GetMessagesForChat(CHAT, 2, 2)));
            // Older than a timestamp: the newest of those, oldest first, as the page puts them on top.
            Assert.Equal(new long[] { 2, 3 }, Ids(await _manager.GetMessagesForChatTimeStamp(CHAT, 4000, 2)));

            // A complete list drops the chat's other messages, a page does not; other chats stay.
            await _manager.saveMessageDtos(new List<MessageDto> { Nachricht(2, 2000) }, CHAT, false);
            Assert.Equal(5, await _manager.GetCountMessagesForChat(CHAT));
            await _manager.saveMessageDtos(new List<MessageDto> { Nachricht(1, 1000), Nachricht(2, 2000) }, CHAT, true);
            Assert.Equal(new long[] { 1, 2 }, Ids(await _manager.getAllMessagesForChat(CHAT)));
            Assert.Equal(1, await _manager.GetCountMessagesForChat(7));
            Assert.Empty(_logger.Fehler);
        }

        [Fact]
        public async Task ChatsCheckDeletedUndArchiv()
        {
            await _manager.saveChatDtos(new List<ChatDto> { Chat(1, 100), Chat(2, 300), Chat(3, 200) }, false);
            await _manager.saveMessageDtos(new List<MessageDto> { Nachricht(10, 1000) }, 1, false);

            // A period list (false) keeps what it does not name; the full list (true) drops it.
            await _manager.saveChatDtos(new List<ChatDto> { Chat(2, 300) }, false);
            Assert.Equal(new long[] { 2, 3, 1 }, (await _manager.getAllChats()).Select(c => c.chatId));
            await _manager.saveChatDtos(new List<ChatDto> { Chat(2, 300), Chat(3, 200) }, true);
            Assert.Equal(new long[] { 2, 3 }, (await _manager.getAllChats()).Select(c => c.chatId));
            Assert.Equal(0, await _manager.GetCountMessagesForChat(1));
            Assert.Equal(0, (await _manager.getChatById(1)).chatId);

            ChatDto archiviert = Chat(3, 200);
            archiviert.status = ChatStatusEnm.ARCHIVE.Name;
            await _manager.saveChatDto(archiviert);
            Assert.Equal(new long[] { 2 }, (await _manager.getAllChats()).Select(c => c.chatId));
            Assert.Equal(new long[] { 3 }, (await _manager.getArchivedChats()).Select(c => c.chatId));
            Assert.Equal(new long[] { 2 }, (await _manager.getChatsByName("chat 2")).Select(c => c.chatId));
            Assert.Empty(_logger.Fehler);
        }

        [Fact]
        public async Task OfflineNachrichtenGetrenntUndPerTmpIdEntfernt()
        {
            MessageDto a = Nachricht(0, 1000);
            a.tmpId = "tmp-a";
            MessageDto b = Nachricht(0, 2000);
            b.tmpId = "tmp-b";
            await _manager.SaveOfflineMessageDto(a);
            await _manager.SaveOfflineMessageDto(b);

            Assert.Equal(new[] { "tmp-a", "tmp-b" }, (await _manager.GetOfflineMessages()).Select(m => m.tmpId));
            Assert.Equal(0, await _manager.GetCountMessagesForChat(CHAT));

            // Messages without a tmpId (from others) remove nothing.
            await _manager.DeleteOfflineMessageByTmpId(null);
            await _manager.DeleteOfflineMessageByTmpId("tmp-a");
            Assert.Equal(new[] { "tmp-b" }, (await _manager.GetOfflineMessages()).Select(m => m.tmpId));
            Assert.Equal(new[] { "tmp-b" }, (await _manager.GetOfflineMessagesTimeStamp(CHAT, long.MaxValue, 20)).Select(m => m.tmpId));
            Assert.Empty(await _manager.GetOfflineMessagesTimeStamp(CHAT, 2000, 20));
            Assert.Empty(_logger.Fehler);
        }

        [Fact]
        public async Task NewsJeOrganisationMitNeuestemTitel()
        {
            await _db.SaveNewsDtos(new List<NewsDto>
            {
                News("n1", "7", "2024-01-05T10:00:00", "Januar"),
                News("n2", "7", "2024-03-01T08:00:00", "März"),
                News("n3", "8", "2024-06-01T08:00:00", "Andere Organisation")
            });

            Assert.Equal(new[] { "n2", "n1" }, (await _db.GetAllNewsForOrganisation("7")).Select(n => n.Id));
            Assert.Equal("März", await _db.GetLatestNewsTitle("7"));
            Assert.Equal("Andere Organisation", await _db.GetLatestNewsTitle("8"));
            Assert.Null(await _db.GetLatestNewsTitle("9"));

            // A newer item saved on its own becomes the latest.
            await _db.SaveNewsDto(News("n4", "7", "2024-04-01T08:00:00", "April"));
            Assert.Equal("April", await _db.GetLatestNewsTitle("7"));
        }

        [Fact]
        public async Task WebservicelogUndLoeschen()
        {
            Assert.Equal(0, (await _manager.getWebservicelog(0)).lastRefreshDate);
            await _manager.updateWebservicelog(0, 111);
            await _manager.updateWebservicelog(CHAT, 222);
            await _manager.updateWebservicelog(0, 333);
            Assert.Equal(333, (await _manager.getWebservicelog(0)).lastRefreshDate);
            Assert.Equal(222, (await _manager.getWebservicelog(CHAT)).lastRefreshDate);

            await _manager.saveChatDto(Chat(CHAT, 100));
            MessageDto offline = Nachricht(0, 1000);
            offline.tmpId = "tmp";
            await _manager.SaveOfflineMessageDto(offline);
            await _db.SaveNewsDto(News("n1", "7", "2024-01-05T10:00:00", "Januar"));

            // The sync points go, the data stays.
            Assert.True(await _manager.deleteWebserviceLog());
            Assert.Equal(0, (await _manager.getWebservicelog(0)).lastRefreshDate);
            Assert.Equal(0, (await _manager.getWebservicelog(CHAT)).lastRefreshDate);
            Assert.Single(await _manager.getAllChats());

            // The whole database goes.
            await _manager.updateWebservicelog(0, 444);
            Assert.True(await _manager.deleteDatabase());
            Assert.Empty(await _manager.getAllChats());
            Assert.Empty(await _manager.GetOfflineMessages());
            Assert.Null(await _db.GetLatestNewsTitle("7"));
            Assert.Equal(0, (await _manager.getWebservicelog(0)).lastRefreshDate);
            Assert.Empty(_logger.Fehler);
        }

        private static long[] Ids(List<MessageDto> messages)
        {
            return messages.Select(m => m.messageId).ToArray();
        }

        private static MessageDto Nachricht(long messageId, long timestamp)
        {
            return new MessageDto
            {
                messageId = messageId,
                chatId = CHAT,
                timestamp = timestamp,
                type = TypeEnm.TEXT.Name,
                message = "Nachricht " + messageId,
                submitter = new UserDto { openId = "anna", name = "Anna" }
            };
        }

        private static ChatDto Chat(long chatId, long lastActivity)
        {
            return new ChatDto { chatId = chatId, name = "Chat " + chatId, lastActivity = lastActivity, gruppenChat = true };
        }

        private static NewsDto News(string id, string organisationId, string createdAt, string title)
        {
            return new NewsDto { Id = id, OrganisationId = organisationId, CreatedAt = createdAt, Title = title };
        }

        /// <summary>
        /// The manager logs and swallows failures, so the tests check that nothing was logged.
        /// </summary>
        private class FehlerLogger : IMitaroLogger
        {
            public List<string> Fehler { get; } = new List<string>();

            public void Error(string message, Exception exception = null)
            {
                Fehler.Add(message);
            }

            public void Info(string message)
            {
            }

            public void Warning(string message)
            {
            }

            public string createLogAsZipFile()
            {
                return null;
            }
        }

        /// <summary>
        /// Hands the manager this test's helper; the chat manager is the app's own class.
        /// </summary>
        private class Dienste : IDependencyService
        {
            private readonly ISqliteHelper _db;
            private readonly IChatManager _chatManager = new Shared.ChatManager();

            public Dienste(ISqliteHelper db)
            {
                _db = db;
            }

            public T Get<T>() where T : class
            {
                if (typeof(T) == typeof(ISqliteHelper))
                {
                    return (T)_db;
                }
                if (typeof(T) == typeof(IChatManager))
                {
                    return (T)_chatManager;
                }
                return null;
            }
        }
    }
}
