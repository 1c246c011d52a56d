/*
 * Holds a server answer that carries a chat: an error flag, a message, the ChatDto itself and
 * whether the message should be shown.
 */
using Newtonsoft.Json;

namespace One
{
    
    public class AntwortChatDto
    {
        [JsonProperty("error")] public bool error { get; set; }
        [JsonProperty("message")] public string message { get; set; }
        [JsonProperty("chatDto")] public ChatDto chatDto { get; set; }
        [JsonProperty("displayMessage")] public bool displayMessage { get; set; }
    }
}
