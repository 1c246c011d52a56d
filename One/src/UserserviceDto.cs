/*
 * Maps JSON id and guid onto two plain properties.
 */
using Newtonsoft.Json;

namespace One
{
	public class UserserviceDto
	{
		[JsonProperty ("id")]
		public long id { get; set; }

		[JsonProperty ("guid")]
		public string guid { get; set; }

	}
}
