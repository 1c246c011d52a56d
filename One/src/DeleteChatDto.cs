/*
 * Socket envelope whose data names a chat by id and lists participant strings. Both keys are the
 * property names, since no names are given.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace One
{
    public class DeleteChatDto
    {

        [JsonProperty("event")]
        public string socketevent { get; set; }

        [JsonProperty("data")]
        public DeleteChatData data { get; set; }
    }

    [JsonObject(MemberSerialization.OptIn)]
    public class DeleteChatData
    {
        [JsonProperty]
        public long chatId { get; set; }

        [JsonProperty]
        public List<string> participants { get; set; }
    }
}
