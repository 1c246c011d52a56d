/*
 * Reads a reply holding a single boolean under "hasUebergabebuch".
 */
using Newtonsoft.Json;

namespace One
{
    public class HasUebergabebuchDto
    {
        [JsonProperty("hasUebergabebuch")]
        public bool hasUebergabebuch { get; set; }
    }
}
