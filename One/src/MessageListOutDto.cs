/*
 * Envelopes for a socket event that carries a list of messages, plus a bare holder whose only
 * serialized member is its marked list.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace One
{
    public class MessageListOutDto
    {
        [JsonProperty("event")]
        public string socketevent { get; set; }

        [JsonProperty("data")]
        public List<MessageDto> data { get; set; }
    }

    [JsonObject(MemberSerialization.OptIn)]
    public class MessageListOutData
    {
        [JsonProperty]
        public List<MessageDto> messageDtoList { get; set; }
    }
}
