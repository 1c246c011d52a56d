/*
 * Serializable payload describing one push-notification action, its title, tooltip, service name
 * and a free-form data value.
 */
using Newtonsoft.Json;

namespace One {
    public class PushNotificationActionDataDto {

        [JsonProperty("title")]  public string title { get; set; }
        [JsonProperty("tooltip")]  public string tooltip { get; set; }
        [JsonProperty("service")]  public string service { get; set; }
        /// <summary>
        /// Typed as object so any JSON value deserializes here unchanged, as a JToken for objects
        /// and arrays.
        /// </summary>
        [JsonProperty("data")]  public object data { get; set; }



    }
}
