/*
 * Notification records as read from JSON and shown in lists. The raw Actions value is kept as an
 * untyped object, while ActionsList, Image and ErrorImage are serializer-ignored slots for code to
 * fill after parsing.
 */
using System;
using System.Collections.Generic;
using Mitaro3Toolkit;
using Newtonsoft.Json;

namespace One
{
    public class NotificationDataDto
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("head")]
        public string Head { get; set; }

        [JsonProperty("body")]
        public string Body { get; set; }

        [JsonProperty("summaryKey")]
        public string SummaryKey { get; set; }

        /// <summary>
        /// In Millisekunden
        /// </summary>
        [JsonProperty("date")]
        public long Date { get; set; }

        [JsonIgnore]
        public string FormattedDate
        {
            // A Date of 0 yields an empty string instead of a converted time. Any other value is
            // shown with a two-digit year and 24-hour time.
            get { return Date == 0 ? "" : CommonUtils.DateTimeFromMilliseconds(Date).ToString("dd.MM.yy HH:mm"); }
        }

        [JsonProperty("type")]
        public string Type { get; set; }

        [JsonProperty("category")]
        public string Category { get; set; }

        /// <summary>
        /// Typed as object, so Newtonsoft leaves the "actions" JSON here as a token tree rather
        /// than as Action instances.
        /// </summary>
        [JsonProperty("actions")]
        public object Actions { get; set; }

        [JsonIgnore]
        public string Image { get; set; }

        [JsonIgnore]
        public string ErrorImage { get; set; }

        [JsonIgnore]
        public IList<Action> ActionsList { get; set; }
    }

    /// <summary>
    /// One action on a notification. Data is an untyped object, so its shape is left to whoever
    /// consumes it.
    /// </summary>
    public class Action
    {
        [JsonProperty("title")]
        public string Title { get; set; }

        [JsonProperty("tooltip")]
        public string Tooltip { get; set; }

        [JsonProperty("service")]
        public string Service { get; set; }

        [JsonProperty("data")]
        public object Data { get; set; }

        [JsonProperty("image")]
        public string Image { get; set; }
    }

    /// <summary>
    /// Envelope with an event name and an untyped payload, so the caller must convert data to a
    /// concrete type itself.
    /// </summary>
    public class NotificationDto
    {
        [JsonProperty("event")]
        public string Event { get; set; }

        [JsonProperty("data")]
        public object data { get; set; }
    }
}
