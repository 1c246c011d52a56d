/*
 * Server response that groups tours into three lists keyed by relative day.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace One {
    public class TourenansichtDto {
        /// <summary>
        /// Each list is null when its key is absent from the JSON.
        /// </summary>
        [JsonProperty("today")] public List<TourDto> today { get; set; }
        [JsonProperty("tomorrow")] public List<TourDto> tomorrow { get; set; }
        [JsonProperty("dayAfterTomorrow")] public List<TourDto> dayAfterTomorrow { get; set; }
    }
}
