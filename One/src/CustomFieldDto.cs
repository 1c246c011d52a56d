/*
 * Describes one configurable field as JSON delivers it: a display label, a name, a required flag
 * and a type string.
 */
using System;
using Newtonsoft.Json;

namespace One
{
    public class CustomFieldDto
    {
        [JsonProperty("label")]
        public string Label { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("required")]
        public bool Required { get; set; }

        [JsonProperty("type")]
        public string Type { get; set; }
    }
}
