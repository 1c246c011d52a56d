/*
 * Holds one chat as received in JSON and exposes it to bound views through Prism's BindableBase.
 * Each JSON-backed setter ignores a value equal to the current one. Otherwise it stores the value
 * and raises change notifications, first for the read-only properties derived from it and then for
 * itself. The formatted times, unread state, one-to-one flag and presence checks are computed on
 * every read. They stay current in the view only because the setters of their source values
 * announce them. Properties marked JsonIgnore hold client-side state that is set from outside this
 * class and never read from JSON.
 */
using System;
using System.Collections.Generic;
using Mitaro3Toolkit;
using Newtonsoft.Json;
using Prism.Mvvm;

namespace One
{
    public class ChatDto : BindableBase
    {

        #region Fields

        /// <summary>
        /// Backing fields for properties that store through Prism's SetProperty instead of
        /// assigning directly; SetProperty raises the notification under the calling property's
        /// name.
        /// </summary>
        private long _countNewMessages;
        private bool _isCountNewMessagesVisible;
        private string _participantStatus;

        #endregion


        #region JSONProperties

        /// <summary>
        /// The attribute fixes the wire key, so renaming the C# property would not change the JSON
        /// key "chatId".
        /// </summary>
        [JsonProperty("chatId")]
        public long chatId
        {
            get => this._chatId;
            set
            {
                // Every setter in this class starts this way, so assigning the value already held
                // raises no PropertyChanged events at all.
                if (this._chatId == value)
                {
                    return;
                }
                this._chatId = value;
                this.OnPropertyChanged(PropertyChangedArgs.chatId);
            }
        }
        private long _chatId;

        [JsonProperty("name")]
        public string name
        {
            get => this._name;
            set
            {
                if (string.Equals(this._name, value, StringComparison.Ordinal))
                {
                    return;
                }
                this._name = value;
                this.OnPropertyChanged(PropertyChangedArgs.name);
            }
        }
        private string _name;

        [JsonProperty("image")]
        public string image
        {
            get => this._image;
            set
            {
                if (string.Equals(this._image, value, StringComparison.Ordinal))
                {
                    return;
                }
                this._image = value;
                this.OnPropertyChanged(PropertyChangedArgs.image);
            }
        }
        private string _image;

        [JsonProperty("creator")]
        public UserDto creator
        {
            get => this._creator;
            set
            {
                // object.Equals falls back to reference identity unless UserDto overrides it, so
                // an equal but separately deserialised creator may still notify.
                if (Equals(this._creator, value))
                {
                    return;
                }
                this._creator = value;
                this.OnPropertyChanged(PropertyChangedArgs.creator);
            }
        }
        private UserDto _creator;

        [JsonProperty("createdAt")]
        public long createdAt
        {
            get => this._createdAt;
            set
            {
                if (this._createdAt == value)
                {
                    return;
                }
                this._createdAt = value;
                // formattedCreatedAt has no setter of its own, so this call is the only way bound
                // text learns that the creation time changed.
                this.OnPropertyChanged(PropertyChangedArgs.formattedCreatedAt);
                this.OnPropertyChanged(PropertyChangedArgs.createdAt);
            }
        }
        private long _createdAt;

        [JsonProperty("participants")]
        public List<UserDto> participants
        {
            get => this._participants;
            set
            {
                // List<T> does not override Equals, so this compares references. A new list with
                // identical contents still notifies. Adding or changing users inside the current
                // list raises nothing, and isUngelesen is not re-announced until the list is
                // replaced.
                if (Equals(this._participants, value))
                {
                    return;
                }
                this._participants = value;
                this.OnPropertyChanged(PropertyChangedArgs.isUngelesen);
                this.OnPropertyChanged(PropertyChangedArgs.participants);
            }
        }
        private List<UserDto> _participants;

        [JsonProperty("lastMessage")]
        public string lastMessage
        {
            get => this._lastMessage;
            set
            {
                if (string.Equals(this._lastMessage, value, StringComparison.Ordinal))
                {
                    return;
                }
                this._lastMessage = value;
                this.OnPropertyChanged(PropertyChangedArgs.lastMessage);
            }
        }
        private string _lastMessage;

        [JsonProperty("lastActivity")]
        public long lastActivity
        {
            get => this._lastActivity;
            set
            {
                if (this._lastActivity == value)
                {
                    return;
                }
                this._lastActivity = value;
                // Both formatted variants read lastActivity, so both must be announced here or
                // their bound text keeps the old time.
                this.OnPropertyChanged(PropertyChangedArgs.formattedLastActivityShort);
                this.OnPropertyChanged(PropertyChangedArgs.formattedLastActivity);
                this.OnPropertyChanged(PropertyChangedArgs.lastActivity);
            }
        }
        private long _lastActivity;

        [JsonProperty("status")]
        public string status
        {
            get => this._status;
            set
            {
                if (string.Equals(this._status, value, StringComparison.Ordinal))
                {
                    return;
                }
                this._status = value;
                this.OnPropertyChanged(PropertyChangedArgs.status);
            }
        }
        private string _status;

        [JsonProperty("patientId")]
        public long patientId
        {
            get => this._patientId;
            set
            {
                if (this._patientId == value)
                {
                    return;
                }
                this._patientId = value;
                // isPatientVorhanden is derived from patientId alone, so it is announced together
                // with it.
                this.OnPropertyChanged(PropertyChangedArgs.isPatientVorhanden);
                this.OnPropertyChanged(PropertyChangedArgs.patientId);
            }
        }
        private long _patientId;


        [JsonProperty("countMessages")]
        public long countMessages
        {
            get => this._countMessages;
            set
            {
                if (this._countMessages == value)
                {
                    return;
                }
                this._countMessages = value;
                this.OnPropertyChanged(PropertyChangedArgs.countMessages);
            }
        }
        private long _countMessages;

        [JsonProperty("ereigniszeitpunkt")]
        public long? ereigniszeitpunkt
        {
            get => this._ereigniszeitpunkt;
            set
            {
                // Equals on two long? values is true when both are null or both hold the same
                // number. A change from null to null is ignored, while null to 0 notifies.
                if (Equals(this._ereigniszeitpunkt, value))
                {
                    return;
                }
                this._ereigniszeitpunkt = value;
                this.OnPropertyChanged(PropertyChangedArgs.formattedEreigniszeitpunkt);
                this.OnPropertyChanged(PropertyChangedArgs.IsEreigniszeitpunktVorhanden);
                this.OnPropertyChanged(PropertyChangedArgs.ereigniszeitpunkt);
            }
        }
        private long? _ereigniszeitpunkt;

        /// <summary>
        /// Newtonsoft writes getter-only properties, so this value goes out under its own key.
        /// Having no setter, an incoming value for that key is not applied.
        /// </summary>
        [JsonProperty("formattedEreigniszeitpunkt")]
        public string formattedEreigniszeitpunkt
        {
            get
            {
                // A null event time yields string.Empty, which IsEreigniszeitpunktVorhanden relies
                // on. Any value is converted by CommonUtils.DateTimeFromMilliseconds and formatted
                // with a dotted two-digit day and month, a four-digit year and a 24-hour time.
                if (ereigniszeitpunkt.HasValue)
                    return CommonUtils.DateTimeFromMilliseconds(ereigniszeitpunkt.Value).ToString("dd.MM.yyyy HH:mm");
                else return string.Empty;
            }
        }

        [JsonProperty("countNewMessages")]
        public long countNewMessages
        {
            get => this._countNewMessages;
            set
            {
                if (this._countNewMessages == value)
                {
                    return;
                }
                SetProperty(ref _countNewMessages, value);
                // Any nonzero count, including a negative one, makes the flag true, e.g. 3 gives
                // true and 0 gives false. The flag is updated only after SetProperty has stored
                // and announced the count.
                if(value == 0)
                {
                    isCountNewMessagesVisible = false;
                }
                else
                {
                    isCountNewMessagesVisible = true;
                }
            }
        }

        [JsonProperty("gruppenChat")]
        public bool gruppenChat
        {
            get => this._gruppenChat;
            set
            {
                if (this._gruppenChat == value)
                {
                    return;
                }
                this._gruppenChat = value;
                // isEinzelchat is simply the negation of this flag, so it must be announced
                // whenever the flag changes.
                this.OnPropertyChanged(PropertyChangedArgs.isEinzelchat);
                this.OnPropertyChanged(PropertyChangedArgs.gruppenChat);
            }
        }
        private bool _gruppenChat;

        #endregion


        #region NonJSONProperties
        [JsonIgnore]
        public bool isUngelesen
        {
            get
            {
                // A chat with no participant list, or an empty one, counts as unread.
                if (this.participants == null || this.participants.Count == 0)
                {
                    return true;
                }

                // Unread as soon as one participant's isLastMessageRead equals false: with three
                // participants and one false, the result is true. It returns false only when none
                // is false.
                if (this.participants.Exists(p => p.isLastMessageRead == false))
                {
                    return true;
                }
                return false;
            }
        }

        [JsonIgnore]
        public bool isEinzelchat => !this.gruppenChat;

        [JsonIgnore]
        public string participantStatus
        {
            get => this._participantStatus;
            set
            {
                if (string.Equals(this._participantStatus, value, StringComparison.Ordinal))
                {
                    return;
                }
                // Not taken from JSON. SetProperty raises the notification under the name
                // "participantStatus".
                SetProperty(ref _participantStatus, value);
            }
        }

        [JsonIgnore]
        public string formattedCreatedAt
        {
            get
            {
                // Unlike the lastActivity formats, zero gets no special case here: a createdAt of
                // 0 is converted and formatted like any other value.
                return CommonUtils.DateTimeFromMilliseconds(this.createdAt).ToString("dd.MM.yyyy HH:mm");
            }
        }

        [JsonIgnore]
        public string formattedLastActivityShort
        {
            get
            {
                // A lastActivity of 0 shows as empty text. Otherwise this short form uses a
                // two-digit year, while formattedLastActivity below uses a four-digit one.
                if (this.lastActivity == 0L)
                {
                    return "";
                }
                return CommonUtils.DateTimeFromMilliseconds(this.lastActivity).ToString("dd.MM.yy HH:mm");
            }
        }

        [JsonIgnore]
        public string formattedLastActivity
        {
            get
            {
                if (this.lastActivity == 0L)
                {
                    return "";
                }
                return CommonUtils.DateTimeFromMilliseconds(this.lastActivity).ToString("dd.MM.yyyy HH:mm");
            }
        }

        /// <summary>
        /// Normally driven by the countNewMessages setter, but it is public. A value set here
        /// directly stays until the count next changes to a different value.
        /// </summary>
        [JsonIgnore]
        public bool isCountNewMessagesVisible
        {
            get => this._isCountNewMessagesVisible;
            set
            {
                if (this._isCountNewMessagesVisible == value)
                {
                    return;
                }
                SetProperty(ref _isCountNewMessagesVisible, value);
            }
        }

        [JsonIgnore]
        public KlientDto patient
        {
            get => this._patient;
            set
            {
                // Not read from JSON and not linked to patientId here. Changing patientId leaves
                // this object untouched, and nothing in this class keeps the two in step.
                if (Equals(this._patient, value))
                {
                    return;
                }
                this._patient = value;
                this.OnPropertyChanged(PropertyChangedArgs.patient);
            }
        }
        private KlientDto _patient;

        /// <summary>
        /// A patientId of 0 means no patient. 0 is also the default when the JSON omits the key.
        /// </summary>
        [JsonIgnore]
        public bool isPatientVorhanden => this.patientId != 0L;

        /// <summary>
        /// True exactly when ereigniszeitpunkt has a value, since the fixed date format never
        /// yields an empty string. The ereigniszeitpunkt setter announces it.
        /// </summary>
        [JsonIgnore]
        public bool IsEreigniszeitpunktVorhanden => this.formattedEreigniszeitpunkt != "";

        #endregion

    }
}
