/*
 * Socket envelope asking for one chat's messages within a window. Its data holds chatId,
 * fromTimestamp and toTimestamp, all longs, each written under a key matching its property name.
 */
using Newtonsoft.Json;

namespace One
{
    public class GetMessagesForChatPeriodDto
    {
        [JsonProperty("event")]
        public string socketevent { get; set; }

        [JsonProperty("data")]
        public GetMessagesForChatPeriodData data { get; set; }
    }

    [JsonObject(MemberSerialization.OptIn)]
    public class GetMessagesForChatPeriodData
    {
        [JsonProperty("chatId")]
        public long chatId { get; set; }

        [JsonProperty("fromTimestamp")]
        public long fromTimestamp { get; set; }

        [JsonProperty("toTimestamp")]
        public long toTimestamp { get; set; }
    }
}
