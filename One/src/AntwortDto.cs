/*
 * Generic socket answer: an event name plus an untyped data payload that callers parse according
 * to that event.
 */
using Newtonsoft.Json;

namespace One
{
    public class AntwortDto
    {
        // Modell-Eigenschaften
        // -----------------------
        [JsonProperty("event")]
        public string socketevent { get; set; }
        [JsonProperty("data")]
        public object data { get; set; }
    }
}
