/*
 * Holds chats returned for a time span: an untyped chats payload plus the span's from and to
 * timestamps.
 */
using Newtonsoft.Json;

namespace One
{
	public class AntwortPeriodChatsDto
	{
        // Modell-Eigenschaften
        // -----------------------
        [JsonProperty("chats")]
        public object data { get; set; }
        [JsonProperty("fromTimestamp")]
        public long fromTimestamp { get; set; }
        [JsonProperty("toTimestamp")]
        public long toTimestamp { get; set; }
	}
}
