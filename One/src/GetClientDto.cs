/*
 * Socket envelope whose data carries a single id under the JSON key "klientId", sent alongside the
 * event name.
 */
using Newtonsoft.Json;

namespace One
{
    public class GetClientDto
    {
        [JsonProperty("event")]
        public string socketevent { get; set; }

        [JsonProperty("data")]
        public GetClientData data { get; set; }
    }

    [JsonObject(MemberSerialization.OptIn)]
    public class GetClientData
    {
        [JsonProperty("klientId")]
        public long klientId { get; set; }
    }
}
