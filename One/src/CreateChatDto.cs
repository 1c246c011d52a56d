/*
 * Envelope for a socket event whose data describes a new chat: name, image, submitter, participant
 * strings, angelegtDurch, optional patientId and ereigniszeitpunkt, and a first message. The data
 * properties carry no explicit key, so the JSON keys are the property names as written. Under
 * default settings a null id or time is written as JSON null.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace One
{
    public class CreateChatDto
    {
        [JsonProperty("event")]
        public string socketevent { get; set; }

        [JsonProperty("data")]
        public CreateChatData data { get; set; }
    }

    [JsonObject(MemberSerialization.OptIn)]
    public class CreateChatData
    {
        [JsonProperty]
        public string name { get; set; }

        [JsonProperty]
        public string image { get; set; }

        [JsonProperty]
        public string submitter { get; set; }

        [JsonProperty]
        public List<string> participants { get; set; }

        [JsonProperty]
        public string angelegtDurch { get; set; }

        [JsonProperty]
        public long? patientId { get; set; }

        [JsonProperty]
        public long? ereigniszeitpunkt { get; set; }

        [JsonProperty]
        public string firstMessage { get; set; }
    }
}
