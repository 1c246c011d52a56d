/*
 * An organisation's numeric id and name, read from "id" and "name".
 */
using Newtonsoft.Json;

namespace One
{
    public class OrganisationDto
    {
        [JsonProperty("id")]
        public long id { get; set; }

        [JsonProperty("name")]
        public string name { get; set; }
    }
}
