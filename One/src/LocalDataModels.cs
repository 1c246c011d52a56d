/*
 * Defines the sqlite-net rows for offline messages, klients, tours and chats. [Table] sets each
 * table name, and [Ignore] properties compute display text and are not stored as columns. Nested
 * objects such as creators, participants, patients and tour chats are kept as JSON strings.
 * SqliteEntityFactory writes those strings and SqliteDtoFactory parses them back.
 */
using SQLite;
using Mitaro3Toolkit;
using Newtonsoft.Json;
using One.Shared;
using System;
using Xamarin.Forms;

namespace One
{
    [Table("OfflineMessage")]
    public class OfflineMessageTable
    {
        /// <summary>
        /// The key is the string TmpId, not a numeric message id; ChatId is indexed for lookups by
        /// chat.
        /// </summary>
        [PrimaryKey]
        public string TmpId { get; set; }

        [Indexed]
        public long ChatId { get; set; }
        public long Timestamp { get; set; }
        public string Message { get; set; }
        public string Type { get; set; }
        /// <summary>
        /// Submitter holds a UserDto as JSON, written by SqliteEntityFactory.CreateOfflineMessage.
        /// </summary>
        public string Submitter { get; set; }
        public string Status { get; set; }
    }


    [Table("Klient")]
    public class KlientTable
    {
        [PrimaryKey]
        public long klientId { get; set; }
        public string vorname { get; set; }
        public string nachname { get; set; }
        public string image { get; set; }

        /// <summary>
        /// Joins vorname and nachname with a space, and a null part prints as empty: vorname "X"
        /// with a null nachname gives "X ".
        /// </summary>
        [Ignore]
        public string formattedName
        {
            get
            {
                return string.Format("{0} {1}", vorname, nachname);
            }
        }
    }


    [Table("Tour")]
    public class TourTable
    {
        [PrimaryKey]
        public long tourId { get; set; }
        public string bezeichnung { get; set; }
        public string kuerzel { get; set; }
        /// <summary>
        /// chats holds a List&lt;ChatDto&gt; as JSON, which SqliteDtoFactory.CreateChatDtos parses.
        /// </summary>
        public string chats { get; set; }
        public string day { get; set; }
        public long lastRefresh { get; set; }
    }


    [Table("Chat")]
    public class ChatTable
    {
        [PrimaryKey]
        public long chatId { get; set; }
        public string name { get; set; }
        public string image { get; set; }
        public string creator { get; set; }
        public long createdAt { get; set; }
        /// <summary>
        /// participants, like creator and patient, holds JSON text; formattedPatientName is copied
        /// from the patient when the row is written.
        /// </summary>
        public string participants { get; set; }
        public string lastMessage { get; set; }
        public long lastActivity { get; set; }
        public string status { get; set; }
        public long countNewMessages { get; set; }
        public bool gruppenChat { get; set; }
        public long patientId { get; set; }
        public string patient { get; set; }
        public string formattedPatientName { get; set; }
        public long? ereigniszeitpunkt { get; set; }
        public long countMessages { get; set; }
        /// <summary>
        /// Set by SqliteEntityFactory to lastActivity, or to long.MaxValue when lastActivity is 0.
        /// </summary>
        public long dateForSort { get; set; }

        [Ignore]
        public string formattedCreatedAt
        {
            get
            {
                // createdAt goes through CommonUtils.DateTimeFromMilliseconds and is printed as
                // dd.MM.yyyy HH:mm.
                return CommonUtils.DateTimeFromMilliseconds(createdAt).ToString("dd.MM.yyyy HH:mm");
            }
        }

        [Ignore]
        public string formattedLastActivity
        {
            get
            {
                // A zero lastActivity gives empty text instead of a formatted zero value.
                if (lastActivity == 0)
                {
                    return "";
                }

                return CommonUtils.DateTimeFromMilliseconds(lastActivity).ToString("dd.MM.yyyy HH:mm");
            }
        }
    }

}
