/*
 * Socket envelope whose payload holds only a chatId, written as "chatId" under "data" next to the
 * event name.
 */
using Newtonsoft.Json;

namespace One
{
    public class MessageReadDto
    {
        [JsonProperty("event")]
        public string socketevent { get; set; }

        [JsonProperty("data")]
        public MessageReadData data { get; set; }
    }

    [JsonObject(MemberSerialization.OptIn)]
    public class MessageReadData
    {
        [JsonProperty("chatId")]
        public long chatId { get; set; }
    }
}
