/*
 * Socket envelope whose data bounds a window with fromTimestamp and toTimestamp. Both are longs,
 * written under exactly those keys next to the event name.
 */
using Newtonsoft.Json;

namespace One
{
    public class GetChatsPeriodDto
    {

        [JsonProperty("event")]
        public string socketevent { get; set; }

        [JsonProperty("data")]
        public GetChatsPeriodData data { get; set; }
    }

    [JsonObject(MemberSerialization.OptIn)]
    public class GetChatsPeriodData
    {
        [JsonProperty("fromTimestamp")]
        public long fromTimestamp { get; set; }

        [JsonProperty("toTimestamp")]
        public long toTimestamp { get; set; }
    }
}
