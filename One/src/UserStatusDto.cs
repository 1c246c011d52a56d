/*
 * Maps the JSON keys openId, state and lastActivity onto one user's status record, without change
 * notification.
 */
using Newtonsoft.Json;

namespace One
{
    public class UserStatusDto
    {
        
        [JsonProperty("openId")]
        public string OpenId { get; set; }

        [JsonProperty("state")]
        public string State { get; set; }

        [JsonProperty("lastActivity")]
        public long LastActivity { get; set; }
    }
}
