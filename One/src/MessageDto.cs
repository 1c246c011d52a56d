/*
 * Holds one chat message as it arrives as JSON and is shown in a bound view, along with
 * display-only state that is never serialized. Each JSON-mapped setter skips equal values and
 * raises PropertyChanged itself. Setters that feed computed text also notify those computed names,
 * because the computed getters have no backing field and a view would otherwise keep stale text.
 * Equality and hashing use messageId alone. The constructor wires OnFinishedImageLoadingCommand to
 * clear isImageLoading, so each instance starts out loading until that command runs.
 */
using System;
using System.Collections.Generic;
using Mitaro3Toolkit;
using Newtonsoft.Json;
using Prism.Commands;
using Prism.Mvvm;

namespace One
{
    public class MessageDto : BindableBase
    {
        private string _formattedDetail;
        private string _status;
        private bool _isImageLoading;
        private DelegateCommand _onFinishedImageLoadingCommand;

        [JsonProperty("tmpId")]
        public string tmpId
        {
            get { return _tmpId; }
            set
            {
                // Ordinal comparison means values that differ only in case count as a change and
                // raise a notification.
                if (string.Equals(_tmpId, value, StringComparison.Ordinal))
                    return;
                _tmpId = value;
                RaisePropertyChanged(nameof(tmpId));
            }
        }

        [JsonProperty("messageId")]
        public long messageId
        {
            get { return _messageId; }
            set
            {
                if (_messageId == value)
                    return;
                _messageId = value;
                RaisePropertyChanged(nameof(messageId));
            }
        }

        [JsonProperty("status")]
        public string status
        {
            get { return _status; }
            set
            {
                if (string.Equals(_status, value, StringComparison.Ordinal))
                    return;
                // SetProperty stores the value and raises PropertyChanged for "status" in one
                // step, so it needs no separate RaisePropertyChanged call.
                this.SetProperty(ref _status, value);
            }
        }

        [JsonProperty("chatId")]
        public long chatId
        {
            get { return _chatId; }
            set
            {
                if (_chatId == value)
                    return;
                _chatId = value;
                RaisePropertyChanged(nameof(chatId));
            }
        }

        [JsonProperty("timestamp")]
        public long timestamp
        {
            get { return _timestamp; }
            set
            {
                if (_timestamp == value)
                    return;
                _timestamp = value;
                // Every timestamp-based text is notified before timestamp itself:
                // formattedTimestamp, formattedTimestampShort, formattedMessage and
                // formattedMessageShort embed the time, and formattedDetailShort embeds the short
                // time.
                RaisePropertyChanged(nameof(formattedTimestamp));
                RaisePropertyChanged(nameof(formattedMessage));
                RaisePropertyChanged(nameof(formattedTimestampShort));
                RaisePropertyChanged(nameof(formattedMessageShort));
                RaisePropertyChanged(nameof(formattedDetailShort));
                RaisePropertyChanged(nameof(timestamp));
            }
        }

        [JsonProperty("type")]
        public string type
        {
            get { return _type; }
            set
            {
                if (string.Equals(_type, value, StringComparison.Ordinal))
                    return;
                _type = value;
                // enumType is recomputed from type on each read, so it is notified here whenever
                // type changes.
                RaisePropertyChanged(nameof(enumType));
                RaisePropertyChanged(nameof(type));
            }
        }

        [JsonProperty("message")]
        public string message
        {
            get { return _message; }
            set
            {
                if (string.Equals(_message, value, StringComparison.Ordinal))
                    return;
                _message = value;
                // Both message texts put the message after the timestamp, so they must be
                // refreshed when the message changes.
                RaisePropertyChanged(nameof(formattedMessage));
                RaisePropertyChanged(nameof(formattedMessageShort));
                RaisePropertyChanged(nameof(message));
            }
        }

        [JsonProperty("submitter")]
        public UserDto submitter
        {
            get { return _submitter; }
            set
            {
                // Uses UserDto's Equals, which is reference identity unless UserDto overrides it.
                if (Equals(_submitter, value))
                    return;
                _submitter = value;
                // formattedDetailShort reads submitter.name, so a new submitter changes that text.
                RaisePropertyChanged(nameof(formattedDetailShort));
                RaisePropertyChanged(nameof(submitter));
            }
        }

        [JsonProperty("image")]
        public string image
        {
            get { return _image; }
            set
            {
                if (string.Equals(_image, value, StringComparison.Ordinal))
                    return;
                _image = value;
                RaisePropertyChanged(nameof(image));
            }
        }

        [JsonProperty("images")]
        public IList<string> images
        {
            get { return _images; }
            set
            {
                // For a List<string> this compares list instances, not items. A new list with the
                // same strings still notifies, while adding to the held list raises nothing.
                if (Equals(images, value))
                    return;
                _images = value;
                RaisePropertyChanged(nameof(images));
            }
        }

        [JsonProperty("src")]
        public string src
        {
            get { return _src; }
            set
            {
                if (string.Equals(_src, value, StringComparison.Ordinal))
                    return;
                _src = value;
                RaisePropertyChanged(nameof(src));
            }
        }

        [JsonIgnore]
        public string formattedTimestamp => CommonUtils.DateTimeFromMilliseconds(timestamp).ToString("dd.MM.yyyy HH:mm");

        [JsonIgnore]
        public string formattedTimestampShort => CommonUtils.DateTimeFromMilliseconds(timestamp).ToString("dd.MM.yy HH:mm");

        [JsonIgnore]
        public TypeEnm enumType => TypeEnm.FromString(type);

        [JsonIgnore]
        public string formattedMessage => $"{formattedTimestamp}: {message}";

        [JsonIgnore]
        public string formattedMessageShort => $"{formattedTimestampShort}: {message}";

        [JsonIgnore]
        public string formattedDetail
        {
            get { return _formattedDetail; }
            set
            {
                // Besides its own notification, a change must also refresh
                // IsFormattedDetailFilled, which is derived from this value.
                if (string.Equals(_formattedDetail, value, StringComparison.Ordinal))
                    return;
                this.SetProperty(ref _formattedDetail, value);
                RaisePropertyChanged(nameof(IsFormattedDetailFilled));
            }
        }

        [JsonIgnore]
        public bool IsFormattedDetailFilled => !string.IsNullOrEmpty(formattedDetail);

        [JsonIgnore]
        public string formattedDetailShort => $"{submitter.name} - {formattedTimestampShort}";

        [JsonIgnore]
        public bool isUserImageVisible
        {
            get { return _isUserImageVisible; }
            set
            {
                if (_isUserImageVisible == value)
                    return;
                _isUserImageVisible = value;
                RaisePropertyChanged(nameof(isUserImageVisible));
            }
        }

        [JsonIgnore]
        public bool isUngelesen
        {
            get { return _isUngelesen; }
            set
            {
                if (_isUngelesen == value)
                    return;
                _isUngelesen = value;
                RaisePropertyChanged(nameof(isUngelesen));
            }
        }

        [JsonIgnore]
        public bool isImageLoading
        {
            get { return _isImageLoading; }
            set
            {
                if (_isImageLoading == value)
                    return;
                this.SetProperty(ref _isImageLoading, value);
            }
        }

        [JsonIgnore]
        public DelegateCommand OnFinishedImageLoadingCommand
        {
            get { return _onFinishedImageLoadingCommand; }
            set
            {
                if (Equals(_onFinishedImageLoadingCommand, value))
                    return;
                this.SetProperty(ref _onFinishedImageLoadingCommand, value);
            }
        }

        /// <summary>
        /// Hashes by messageId only, matching Equals. messageId should stay fixed while an instance
        /// sits in a hash-based collection.
        /// </summary>
        public override int GetHashCode()
        {
            return messageId.GetHashCode();
        }

        /// <summary>
        /// Two messages are equal when they have the exact same runtime type and the same
        /// messageId, whatever their other fields hold. A subclass instance never equals a base
        /// instance.
        /// </summary>
        public override bool Equals(object obj)
        {
            return obj.GetType().Equals(GetType()) && messageId.Equals(((MessageDto)obj).messageId);
        }

        /// <summary>
        /// Backing fields for the properties above. Most setters assign these directly and raise
        /// notifications by hand rather than through SetProperty.
        /// </summary>
        private string _tmpId;
        private long _messageId;
        private long _chatId;
        private long _timestamp;
        private string _type;
        private string _message;
        private UserDto _submitter;
        private string _image;
        private IList<string> _images;
        private string _src;
        private bool _isUserImageVisible;
        private bool _isUngelesen;

        /// <summary>
        /// Runs through OnFinishedImageLoadingCommand and ends the loading state set by the
        /// constructor.
        /// </summary>
        private void OnFinishedImageLoading()
        {
            isImageLoading = false;
        }

        public MessageDto()
        {
            // The command is created once per instance, so OnFinishedImageLoadingCommand always
            // has a handler unless it is replaced through its setter.
            _onFinishedImageLoadingCommand = new DelegateCommand(OnFinishedImageLoading);
            // Starts every message in the loading state; it stays true until the command executes
            // or the property is set directly.
            isImageLoading = true;
        }
    }
}
