/*
 * Socket envelope whose data carries only the id of the targeted chat, written under the key
 * "chatId" next to the event name.
 */
using Newtonsoft.Json;

namespace One
{
    public class DeleteMessagesDto
    {
        [JsonProperty("event")]
        public string socketevent { get; set; }

        [JsonProperty("data")]
        public DeleteMessagesData data { get; set; }
    }

    [JsonObject(MemberSerialization.OptIn)]
    public class DeleteMessagesData
    {
        [JsonProperty]
        public long chatId { get; set; }
    }
}
