/*
 * Carries the id of a task action, kept as a string under the JSON key id.
 */
using Newtonsoft.Json;

namespace One
{
    public class ActionTaskDto
    {
        [JsonProperty("id")] public string Id { get; set; }
    }
}
