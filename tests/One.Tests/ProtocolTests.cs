using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace One.Tests
{
    /// <summary>What the app sends over the chat websocket and what it makes of what comes back.</summary>
    public class ProtocolTests
    {
        [Fact]
        public async Task AnfragenTragenNachrichtUndSyncZeitpunkt()
        {
            using (var test = AppTestHost.Start(withServer: false))
            {
                test.Host.Invoke(() => CurrentUserManager.Instance.CurrentUser = new UserDto { openId = "ben" });

                JObject nachricht = JObject.Parse(WebsocketRequestFactory.Create(SocketEventsEnm.MESSAGE_OUT, 7, "Hallo", 1000, "tmp-1"));
                Assert.Equal("chat.message.out", (string)nachricht["event"]);
                Assert.Equal(7, (long)nachricht["data"]["chatId"]);
                Assert.Equal("tmp-1", (string)nachricht["data"]["tmpId"]);
                Assert.Equal("text", (string)nachricht["data"]["type"]);
                Assert.Equal("ben", (string)nachricht["data"]["submitter"]["openId"]);

                // The chat list is synced from the time stored after the last sync.
                await new SqliteLocalDataManager(Mitaro3Toolkit.DependencyServiceManager.DependencyService.Get<Mitaro3Toolkit.IMitaroLogger>()).updateWebservicelog(0, 123456);
                JObject sync = JObject.Parse(await WebsocketRequestFactory.Create(SocketEventsEnm.GET_CHATS_PERIOD));
                Assert.Equal(123456, (long)sync["data"]["fromTimestamp"]);
                Assert.True((long)sync["data"]["toTimestamp"] > 123456);
            }
        }

        [Fact]
        public async Task EingehendeNachrichtWirdGelesen()
        {
            using (var test = AppTestHost.Start(withServer: false))
            {
                AntwortDto antwort = JsonParser.ParseAntwortDto("{\"event\":\"chat.message.in\",\"data\":{\"messageId\":5,\"tmpId\":\"tmp-1\",\"chatId\":7,\"type\":\"text\",\"message\":\"Hallo\",\"timestamp\":1000,\"submitter\":{\"openId\":\"anna\"}}}");
                Assert.Equal(SocketEventsEnm.MESSAGE_IN.Name, antwort.socketevent);

                MessageDto nachricht = await JsonParser.ParseMessageDtoAsync(antwort.data.ToString());
                Assert.Equal(5, nachricht.messageId);
                Assert.Equal("tmp-1", nachricht.tmpId);
                Assert.Equal(7, nachricht.chatId);
                Assert.Equal("Hallo", nachricht.message);
                Assert.Equal("anna", nachricht.submitter.openId);
            }
        }
    }
}
