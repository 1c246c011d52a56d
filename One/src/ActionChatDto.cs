/*
 * Carries the id of the chat an action targets, serialized under the key chatId.
 */
using Newtonsoft.Json;

namespace One
{
    public class ActionChatDto
    {
        [JsonProperty("chatId")] public long chatId { get; set; }
    }
}
