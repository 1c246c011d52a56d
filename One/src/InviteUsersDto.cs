/*
 * Socket envelope whose data carries a list of e-mail address strings under "emails", next to the
 * event name in "event".
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace One
{
    public class InviteUsersDto
    {
        [JsonProperty("event")]
        public string socketevent { get; set; }

        [JsonProperty("data")]
        public InviteUsersData data { get; set; }
    }

    [JsonObject(MemberSerialization.OptIn)]
    public class InviteUsersData
    {
        [JsonProperty]
        public List<string> emails { get; set; }
    }
}
