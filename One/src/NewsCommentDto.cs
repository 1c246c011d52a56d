/*
 * A bindable comment on a news item. Its four string fields come from JSON. UserForComment is
 * never read from or written to JSON, so it stays null after deserialization until code assigns
 * it, for example from the user behind UserId.
 */
using System;
using Newtonsoft.Json;
using Prism.Mvvm;

namespace One
{
    public class NewsCommentDto : BindableBase
    {
        private string _Id;
        private string _CommentValue;
        private string _UserId;
        private string _NewsId;
        private UserDto _UserForComment;

        [JsonProperty("id")]
        public string Id
        {
            get { return _Id; }
            set
            {
                // An ordinally equal value returns early, so no notification is raised for it.
                if (string.Equals(_Id, value, StringComparison.Ordinal))
                    return;
                _Id = value;
                RaisePropertyChanged(nameof(Id));
            }
        }

        [JsonProperty("commentValue")]
        public string CommentValue
        {
            get { return _CommentValue; }
            set
            {
                if (string.Equals(_CommentValue, value, StringComparison.Ordinal))
                    return;
                _CommentValue = value;
                RaisePropertyChanged(nameof(CommentValue));
            }
        }

        [JsonProperty("userId")]
        public string UserId
        {
            get { return _UserId; }
            set
            {
                if (string.Equals(_UserId, value, StringComparison.Ordinal))
                    return;
                _UserId = value;
                RaisePropertyChanged(nameof(UserId));
            }
        }

        /// <summary>
        /// NewsId ties the comment to a news item's Id as a string, so matches depend on exact
        /// ordinal text.
        /// </summary>
        [JsonProperty("newsId")]
        public string NewsId
        {
            get { return _NewsId; }
            set
            {
                if (string.Equals(_NewsId, value, StringComparison.Ordinal))
                    return;
                _NewsId = value;
                RaisePropertyChanged(nameof(NewsId));
            }
        }

        [JsonIgnore]
        public UserDto UserForComment
        {
            get { return _UserForComment; }
            set
            {
                // Compares through UserDto's Equals, which is reference identity unless that type
                // overrides it.
                if (Equals(_UserForComment, value))
                    return;
                _UserForComment = value;
                RaisePropertyChanged(nameof(UserForComment));
            }
        }
    }
}
