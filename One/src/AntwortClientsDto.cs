/*
 * Holds the raw clients payload of a server answer, left untyped for later parsing.
 */
using Newtonsoft.Json;

namespace One
{
	public class AntwortClientsDto
	{
        [JsonProperty("clients")]
        public object data { get; set; }
	}
}
