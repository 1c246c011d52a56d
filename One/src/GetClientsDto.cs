/*
 * Socket envelope whose data passes offset and limit, both longs under those same keys, for paging
 * through clients, alongside the event name.
 */
using Newtonsoft.Json;

namespace One
{
    public class GetClientsDto
    {

        [JsonProperty("event")]
        public string socketevent { get; set; }

        [JsonProperty("data")]
        public GetClientsData data { get; set; }
    }

    [JsonObject(MemberSerialization.OptIn)]
    public class GetClientsData
    {
        [JsonProperty("offset")]
        public long offset { get; set; }

        [JsonProperty("limit")]
        public long limit { get; set; }
    }
}
