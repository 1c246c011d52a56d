/*
 * Models a socket message that adds users to a chat: an event name plus a data block with the chat
 * id and participant id strings.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace One
{
	public class AddChatUserDto
	{
        // Modell-Eigenschaften
        // -----------------------
        [JsonProperty("event")]   public string socketevent { get; set; }
        [JsonProperty("data")]    public AddChatUserData data { get; set; }
	}

    /// <summary>
    /// OptIn serialization reads and writes only members marked JsonProperty, and both members here
    /// are.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class AddChatUserData
    {
        [JsonProperty] public long chatId { get; set; }
        [JsonProperty] public List<string> participants { get; set; }
    }
}
