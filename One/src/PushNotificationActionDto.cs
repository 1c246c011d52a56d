/*
 * Holds an action's payload as an untyped object, so callers must convert it themselves.
 */
using Newtonsoft.Json;

namespace One
{
    public class PushNotificationActionDto
    {
        [JsonProperty("data")]
        public object data { get; set; }
    }
}
