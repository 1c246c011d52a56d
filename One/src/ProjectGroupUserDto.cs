/*
 * Links a user to a project group membership by a string id and a role, with the full user nested.
 */
using Newtonsoft.Json;

namespace One
{
    public class ProjectGroupUserDto
    {
        [JsonProperty("id")]
        public string id { get; set; }

        [JsonProperty("role")]
        public string role { get; set; }

        [JsonProperty("user")]
        public UserDto user { get; set; }
    }
}
