/*
 * Maps a group entry from JSON: its name, its display label and an admin string.
 */
using Newtonsoft.Json;

namespace One
{
    public class GroupDto
    {
        [JsonProperty("name")]
        public string name { get; set; }

        [JsonProperty("label")]
        public string label { get; set; }

        [JsonProperty("admin")]
        public string admin { get; set; }
    }
}
