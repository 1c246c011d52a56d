/*
 * Envelope of a socket message: an event name under "event" and, under "data", a chat's id, image,
 * name and participant list. Because ChatUpdateData is opt-in, only these four properties take
 * part in JSON.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace One
{
    public class ChatUpdateDto
    {

        [JsonProperty("event")]
        public string socketevent { get; set; }

        [JsonProperty("data")]
        public ChatUpdateData data { get; set; }
    }

    [JsonObject(MemberSerialization.OptIn)]
    public class ChatUpdateData
    {
        [JsonProperty("chatId")]
        public long chatId { get; set; }

        [JsonProperty("image")]
        public string image { get; set; }

        [JsonProperty("name")]
        public string name { get; set; }

        [JsonProperty]
        public List<UserDto> participants { get; set; }

    }
}
