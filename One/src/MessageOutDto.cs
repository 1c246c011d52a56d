/*
 * Outgoing socket envelope pairing an event name with one message payload. Under OptIn only marked
 * members serialize, and each member's JSON name is its property name because JsonProperty gives
 * none.
 */
using Newtonsoft.Json;

namespace One
{
    public class MessageOutDto
    {
        [JsonProperty("event")]
        public string socketevent { get; set; }

        [JsonProperty("data")]
        public MessageOutData data { get; set; }
    }

    [JsonObject(MemberSerialization.OptIn)]
    public class MessageOutData
    {
        [JsonProperty]
        public string tmpId { get; set; }

        /// <summary>
        /// chatId and timestamp are longs, so an absent JSON value reads as 0.
        /// </summary>
        [JsonProperty]
        public long chatId { get; set; }

        [JsonProperty]
        public string message { get; set; }

        [JsonProperty]
        public string status { get; set; }

        [JsonProperty]
        public UserDto submitter { get; set; }

        [JsonProperty]
        public long timestamp { get; set; }

        [JsonProperty]
        public string type { get; set; }

        [JsonProperty]
        public string image { get; set; }

        [JsonProperty]
        public string angelegtDurch { get; set; }
    }
}
