/*
 * Carries a news action as JSON: a state string plus category and article ids, all kept as
 * strings.
 */
using Newtonsoft.Json;

namespace One
{
    public class ActionNewsDto
    {
        [JsonProperty("state")] public string State { get; set; }
        [JsonProperty("category_id")] public string Category_Id { get; set; }
        [JsonProperty("article_id")] public string Article_Id { get; set; }
    }
}
