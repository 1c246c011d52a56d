/*
 * Holds messages returned for a time span: an untyped messages payload with its from and to
 * timestamps.
 */
using Newtonsoft.Json;

namespace One
{
	public class AntwortPeriodMessagesDto
	{
        // Modell-Eigenschaften
        // -----------------------
        [JsonProperty("messages")] public object data { get; set; }
        [JsonProperty("fromTimestamp")] public long fromTimestamp { get; set; }
        [JsonProperty("toTimestamp")] public long toTimestamp { get; set; }
	}
}
