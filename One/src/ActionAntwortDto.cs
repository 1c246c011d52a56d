/*
 * Holds a server answer to a chat action: the chat id, an error flag and a message text.
 */
using Newtonsoft.Json;

namespace One
{
    public class ActionAntwortDto
    {
        [JsonProperty("chatId")] public long chatId { get; set; }
        [JsonProperty("error")] public bool error { get; set; }
        [JsonProperty("message")] public string message { get; set; }
    }
}
