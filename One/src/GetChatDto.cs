/*
 * Socket envelope for one chat: the event name goes under "event" and the chat id under
 * data.chatId.
 */
using Newtonsoft.Json;

namespace One
{
    public class GetChatDto
    {
        [JsonProperty("event")]
        public string socketevent { get; set; }

        [JsonProperty("data")]
        public GetChatData data { get; set; }
    }

    [JsonObject(MemberSerialization.OptIn)]
    public class GetChatData
    {
        [JsonProperty]
        public long chatId { get; set; }
    }
}
