/*
 * Maps a JSON-RPC style reply: the protocol version string, a string result and the request id.
 */
using Newtonsoft.Json;

namespace One
{
    public class FileUploadResponseDto
    {
        [JsonProperty("jsonrpc")]
        public string Jsonrpc { get; set; }

        [JsonProperty("result")]
        public string Result { get; set; }

        [JsonProperty("id")]
        public string Id { get; set; }
    }
}
