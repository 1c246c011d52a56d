/*
 * Holds a log id and numeric refresh time from JSON and formats the time for display.
 */
using System;
using Newtonsoft.Json;

namespace One
{
    public class WebservicelogDto
    {
        [JsonProperty("logid")]
        public long logid { get; set; }

        [JsonProperty("lastRefreshDate")]
        public long lastRefreshDate { get; set; }


        [JsonIgnore]
        public string formattedLastRefreshDate
        {
            get
            {
                DateTime t = Mitaro3Toolkit.CommonUtils.DateTimeFromMilliseconds(lastRefreshDate);

                // In this custom format the colons stand for the current culture's time separator,
                // while the dots are literal.
                return t.ToString("dd.MM.yyyy HH:mm:ss");
            }
        }
    }
}
