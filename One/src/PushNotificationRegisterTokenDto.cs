/*
 * JSON body that ties a push token to a device, token type, app and user openId.
 */
using Newtonsoft.Json;

namespace One {
    public class PushNotificationRegisterTokenDto {

        [JsonProperty("id")] public string id { get; set; }
        [JsonProperty("deviceId")] public string deviceId { get; set; }
        [JsonProperty("type")] public string type { get; set; }
        [JsonProperty("appId")] public string appId { get; set; }
        [JsonProperty("openId")] public string openId { get; set; }

    }
}
