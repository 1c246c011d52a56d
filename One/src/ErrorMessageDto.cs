/*
 * Reads a server reply made of an error flag and a message text.
 */
using Newtonsoft.Json;

namespace One
{
    public class ErrorMessageDto
    {
        [JsonProperty("error")]
        public bool Error { get; set; }

        [JsonProperty("message")]
        public string Message { get; set; }
    }
}
