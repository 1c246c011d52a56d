/*
 * Socket envelope whose data carries one boolean, uebergabebuch, under that key alongside the
 * event name.
 */
using Newtonsoft.Json;

namespace One
{
    public class GetUsersDto
    {
        [JsonProperty("event")]
        public string socketevent { get; set; }

        [JsonProperty("data")]
        public GetUsersData data { get; set; }
    }

    [JsonObject(MemberSerialization.OptIn)]
    public class GetUsersData
    {
        [JsonProperty("uebergabebuch")]
        public bool uebergabebuch { get; set; }
    }
}
