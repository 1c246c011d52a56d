/*
 * Push notification payload read from JSON. Unlike NotificationDataDto, date is kept as a string
 * here and count is an int, which defaults to 0 when absent.
 */
using Newtonsoft.Json;

namespace One
{
    public class PushNotificationDataDto
    {
        [JsonProperty("id")]
        public string id { get; set; }

        [JsonProperty("head")]
        public string head { get; set; }

        [JsonProperty("body")]
        public string body { get; set; }

        [JsonProperty("date")]
        public string date { get; set; }

        [JsonProperty("type")]
        public string type { get; set; }

        [JsonProperty("summaryKey")]
        public string summaryKey { get; set; }

        [JsonProperty("summaryDescription")]
        public string summaryDescription { get; set; }

        [JsonProperty("count")]
        public int count { get; set; }

        [JsonProperty("category")]
        public string category { get; set; }

        /// <summary>
        /// Left as an untyped object, so "actions" arrives as a raw JSON token for later
        /// conversion.
        /// </summary>
        [JsonProperty("actions")]
        public object actions { get; set; }
    }
}
