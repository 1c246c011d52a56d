/*
 * Tests the app's SQLite-backed local data manager on a host started without a server: saving
 * whole or partial chat lists, archiving, search by name, and per-chat sync points. Each test gets
 * its own host, made in a field initializer, and its own manager, made in the constructor. Each
 * test works only through the manager's async calls and ends by asserting that the error logger
 * caught nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Mitaro3Toolkit;
using Xunit;

namespace One.Tests
{
    /// <summary>
    /// The rules of the local store that the chat list and its sync rest on, through the app's
    /// ILocalDataManager as its pages make it, on the database of a phone of its own.
    /// </summary>
    public class SqliteLocalDataTests : IDisposable
    {
        /// <summary>
        /// Chat id used by the message builder and as a second sync-point key, kept apart from key
        /// 0.
        /// </summary>
        private const long CHAT = 42;

        /// <summary>
        /// Field initializers run before the constructor body, so the host is running before the
        /// manager is made.
        /// </summary>
        private readonly AppTestHost _test = AppTestHost.Start(withServer: false);
        private readonly FehlerLogger _logger = new FehlerLogger();
        private readonly ILocalDataManager _manager;

        public SqliteLocalDataTests()
        {
            // The manager gets the collecting logger, so failures it swallows still fail the test
            // through the final empty-list check.
            _manager = new SqliteLocalDataManager(_logger);
        }

        public void Dispose()
        {
            // xUnit calls Dispose after each test, which closes that test's host.
            _test.Dispose();
        }

        [Fact]
        public async Task ChatsCheckDeletedUndArchiv()
        {
            // lastActivity values 100, 300 and 200 set the expected order below.
            await _manager.saveChatDtos(new List<ChatDto> { Chat(1, 100), Chat(2, 300), Chat(3, 200) }, false);
            // Gives chat 1 a message so the test can see that the later full-list save removes its
            // messages too.
            await _manager.saveMessageDtos(new List<MessageDto> { Nachricht(10, 1000) }, 1, false);

            // A period list (false) keeps what it does not name; the full list (true) drops it.
            await _manager.saveChatDtos(new List<ChatDto> { Chat(2, 300) }, false);
            // Chat 1 stays after the partial save, and the order follows lastActivity newest
            // first: 300, 200, 100 gives 2, 3, 1.
            Assert.Equal(new long[] { 2, 3, 1 }, (await _manager.getAllChats()).Select(c => c.chatId));
            await _manager.saveChatDtos(new List<ChatDto> { Chat(2, 300), Chat(3, 200) }, true);
            Assert.Equal(new long[] { 2, 3 }, (await _manager.getAllChats()).Select(c => c.chatId));
            Assert.Equal(0, await _manager.GetCountMessagesForChat(1));
            // A dropped chat comes back as an object whose chatId is 0, not as null.
            Assert.Equal(0, (await _manager.getChatById(1)).chatId);

            ChatDto archiviert = Chat(3, 200);
            archiviert.status = ChatStatusEnm.ARCHIVE.Name;
            await _manager.saveChatDto(archiviert);
            Assert.Equal(new long[] { 2 }, (await _manager.getAllChats()).Select(c => c.chatId));
            // Archiving moves chat 3 out of getAllChats and into getArchivedChats.
            Assert.Equal(new long[] { 3 }, (await _manager.getArchivedChats()).Select(c => c.chatId));
            // The lowercase query still finds "Chat 2", and archived chat 3 is not among the
            // results.
            Assert.Equal(new long[] { 2 }, (await _manager.getChatsByName("chat 2")).Select(c => c.chatId));
            Assert.Empty(_logger.Fehler);
        }

        [Fact]
        public async Task SyncpunkteJeChatUndZuruecksetzenBehaeltDieDaten()
        {
            // A sync point that was never set reads as 0.
            Assert.Equal(0, (await _manager.getWebservicelog(0)).lastRefreshDate);
            await _manager.updateWebservicelog(0, 111);
            await _manager.updateWebservicelog(CHAT, 222);
            // Overwrites key 0 (111 becomes 333) while the CHAT key keeps 222.
            await _manager.updateWebservicelog(0, 333);
            Assert.Equal(333, (await _manager.getWebservicelog(0)).lastRefreshDate);
            Assert.Equal(222, (await _manager.getWebservicelog(CHAT)).lastRefreshDate);

            await _manager.saveChatDto(Chat(CHAT, 100));
            MessageDto offline = Nachricht(0, 1000);
            // A temporary id and a messageId of 0 mark the message as not yet sent.
            offline.tmpId = "tmp";
            await _manager.SaveOfflineMessageDto(offline);

            // The sync points go, the data stays.
            Assert.True(await _manager.deleteWebserviceLog());
            // After the reset, both keys read 0 again.
            Assert.Equal(0, (await _manager.getWebservicelog(0)).lastRefreshDate);
            Assert.Equal(0, (await _manager.getWebservicelog(CHAT)).lastRefreshDate);
            Assert.Single(await _manager.getAllChats());
            Assert.Single(await _manager.GetOfflineMessages());
            Assert.Empty(_logger.Fehler);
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

        /// <summary>
        /// Builds a group chat named "Chat n", the name that the search above matches.
        /// </summary>
        private static ChatDto Chat(long chatId, long lastActivity)
        {
            return new ChatDto { chatId = chatId, name = "Chat " + chatId, lastActivity = lastActivity, gruppenChat = true };
        }

        /// <summary>
        /// The manager logs and swallows failures, so the tests check that nothing was logged.
        /// </summary>
        private class FehlerLogger : IMitaroLogger
        {
            /// <summary>
            /// Only Error calls are recorded; Info and Warning are dropped.
            /// </summary>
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
    }
}
