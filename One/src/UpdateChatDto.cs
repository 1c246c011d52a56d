/*
 * Result of a chat update: an error flag, a message and the chat.
 */
using Newtonsoft.Json;

namespace One {
    public class UpdateChatDto {
        [JsonProperty("error")] public bool error { get; set; }
        [JsonProperty("message")] public string message { get; set; }
        [JsonProperty("chatDto")] public ChatDto chatDto { get; set; }
    }
}
