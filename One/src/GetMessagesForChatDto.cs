/*
 * Socket envelope for paging one chat's messages: data names the chat by chatId and passes offset
 * and limit as longs under those same keys.
 */
using Newtonsoft.Json;

namespace One
{
    public class GetMessagesForChatDto
    {

        [JsonProperty("event")]
        public string socketevent { get; set; }

        [JsonProperty("data")]
        public GetMessagesForChatData data { get; set; }
    }

    [JsonObject(MemberSerialization.OptIn)]
    public class GetMessagesForChatData
    {
        [JsonProperty("chatId")]
        public long chatId { get; set; }

        [JsonProperty("offset")]
        public long offset { get; set; }

        [JsonProperty("limit")]
        public long limit { get; set; }
    }
}
