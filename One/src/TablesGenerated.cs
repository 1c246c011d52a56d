/*
 * Defines more sqlite-net rows: users, messages, a webservice log and CalrerelUser. Nested objects
 * such as group, organisation and submitter are stored as JSON text. [Ignore] properties compute
 * display values on each read and are not stored. UserTable and CalrerelUserTable have the same
 * columns, keyed by openId.
 */
using SQLite;
using Mitaro3Toolkit;
using Newtonsoft.Json;
using One.Shared;
using Xamarin.Forms;
namespace One
{
    [Table("User")]
    public class UserTable
    {
        [PrimaryKey]
        public string openId { get; set; }
        public string firstName { get; set; }
        public string lastName { get; set; }
        public string name { get; set; }
        public string position { get; set; }
        public string phone { get; set; }
        public string fax { get; set; }
        public string image { get; set; }
        public string mobile { get; set; }
        public string currentpassword { get; set; }
        public string password { get; set; }
        public string mail { get; set; }
        public bool? disabled { get; set; }
        public string street { get; set; }
        public string zipcode { get; set; }
        public string city { get; set; }
        /// <summary>
        /// group and organisation hold GroupDto and OrganisationDto as JSON.
        /// </summary>
        public string group { get; set; }
        public string organisation { get; set; }
        public string status { get; set; }
        public bool admin { get; set; }
        public long? lastMessageReadAt { get; set; }
        /// <summary>
        /// isSelected is not a column, so every row loaded from the database starts with false.
        /// </summary>
        [Ignore]
        public bool isSelected {get;set;}
    }
    [Table("Message")]
    public class MessageTable
    {
        /// <summary>
        /// messageId is the key, and chatId below is indexed.
        /// </summary>
        [PrimaryKey]
        public long messageId { get; set; }
        public string status { get; set; }
        [Indexed]
        public long chatId { get; set; }
        public long timestamp { get; set; }
        public string type { get; set; }
        public string message { get; set; }
        /// <summary>
        /// submitter holds a UserDto as JSON, and images holds a JSON list of strings that is null
        /// when there were none.
        /// </summary>
        public string submitter { get; set; }
        public string image { get; set; }
        public string images { get; set; }
        public string src { get; set; }
        [Ignore]
        public string formattedTimestamp
        {
            get
            {
                // SqliteDtoFactory compares this text between consecutive messages to decide
                // whether to repeat the time.
                return CommonUtils.DateTimeFromMilliseconds(timestamp).ToString("dd.MM.yyyy HH:mm");
            }
        }
        [Ignore]
        public TypeEnm enumType
        {
            get
            {
                // Parsed from type on each read; SqliteDtoFactory checks it against
                // TypeEnm.SYSTEM.
                return TypeEnm.FromString(type);
            }
        }
        [Ignore]
        public string formattedMessage
        {
            get
            {
                // Prefixes the message text with its formatted timestamp and a colon.
                return string.Format("{0}: {1}", formattedTimestamp, message);
            }
        }
    }
    [Table("Webservicelog")]
    public class WebservicelogTable
    {
        [PrimaryKey]
        public long logid { get; set; }
        public long lastRefreshDate { get; set; }
        [Ignore]
        public string formattedLastRefreshDate
        {
            get
            {
                // Unlike the other tables, this timestamp is printed with seconds, as dd.MM.yyyy
                // HH:mm:ss.
                return CommonUtils.DateTimeFromMilliseconds(lastRefreshDate).ToString("dd.MM.yyyy HH:mm:ss");
            }
        }
    }
    /// <summary>
    /// Mirrors UserTable column for column but lives in its own table, so its rows are stored apart
    /// from User.
    /// </summary>
    [Table("CalrerelUser")]
    public class CalrerelUserTable
    {
        [PrimaryKey]
        public string openId { get; set; }
        public string firstName { get; set; }
        public string lastName { get; set; }
        public string name { get; set; }
        public string position { get; set; }
        public string phone { get; set; }
        public string fax { get; set; }
        public string image { get; set; }
        public string mobile { get; set; }
        public string currentpassword { get; set; }
        public string password { get; set; }
        public string mail { get; set; }
        public bool? disabled { get; set; }
        public string street { get; set; }
        public string zipcode { get; set; }
        public string city { get; set; }
        public string group { get; set; }
        public string organisation { get; set; }
        public string status { get; set; }
        public bool admin { get; set; }
        public long? lastMessageReadAt { get; set; }
        [Ignore]
        public bool isSelected {get;set;}
    }
}
