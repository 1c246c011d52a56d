/*
 * A bindable news item. Its content fields and nested category are read from JSON by lower-camel
 * names. Likes, IsLiked and CommentCount are ignored by the serializer, so they keep their
 * defaults (null, false, null) after deserialization until code sets them. Each setter skips an
 * equal value and otherwise stores it and raises PropertyChanged only for its own name, because no
 * property here is derived from another.
 */
using System;
using Newtonsoft.Json;
using Prism.Mvvm;

namespace One
{
    public class NewsDto : BindableBase
    {
        private string _Id;
        private string _Image;
        private string _Link;
        private string _Title;
        private string _PubDate;
        private string _Content;
        private string _Teaser;
        private string _CreatedBy;
        private string _CreatedAt;
        private NewsCategoryDto _Category;
        private string _OrganisationId;
        private string _Likes;
        private bool _IsLiked;
        private string _CommentCount;

        [JsonProperty("id")]
        public string Id
        {
            get { return _Id; }
            set
            {
                // Ordinal comparison means a case-only difference counts as a change and notifies.
                if (string.Equals(_Id, value, StringComparison.Ordinal))
                    return;
                _Id = value;
                RaisePropertyChanged(nameof(Id));
            }
        }

        /// <summary>
        /// Image, Link and the other text fields hold whatever string the JSON supplies; nothing
        /// here checks or parses them.
        /// </summary>
        [JsonProperty("image")]
        public string Image
        {
            get { return _Image; }
            set
            {
                if (string.Equals(_Image, value, StringComparison.Ordinal))
                    return;
                _Image = value;
                RaisePropertyChanged(nameof(Image));
            }
        }

        [JsonProperty("link")]
        public string Link
        {
            get { return _Link; }
            set
            {
                if (string.Equals(_Link, value, StringComparison.Ordinal))
                    return;
                _Link = value;
                RaisePropertyChanged(nameof(Link));
            }
        }

        [JsonProperty("title")]
        public string Title
        {
            get { return _Title; }
            set
            {
                if (string.Equals(_Title, value, StringComparison.Ordinal))
                    return;
                _Title = value;
                RaisePropertyChanged(nameof(Title));
            }
        }

        /// <summary>
        /// PubDate and CreatedAt stay raw strings, so any date formatting or comparison has to
        /// parse them first.
        /// </summary>
        [JsonProperty("pubDate")]
        public string PubDate
        {
            get { return _PubDate; }
            set
            {
                if (string.Equals(_PubDate, value, StringComparison.Ordinal))
                    return;
                _PubDate = value;
                RaisePropertyChanged(nameof(PubDate));
            }
        }

        [JsonProperty("content")]
        public string Content
        {
            get { return _Content; }
            set
            {
                if (string.Equals(_Content, value, StringComparison.Ordinal))
                    return;
                _Content = value;
                RaisePropertyChanged(nameof(Content));
            }
        }

        [JsonProperty("teaser")]
        public string Teaser
        {
            get { return _Teaser; }
            set
            {
                if (string.Equals(_Teaser, value, StringComparison.Ordinal))
                    return;
                _Teaser = value;
                RaisePropertyChanged(nameof(Teaser));
            }
        }

        [JsonProperty("createdBy")]
        public string CreatedBy
        {
            get { return _CreatedBy; }
            set
            {
                if (string.Equals(_CreatedBy, value, StringComparison.Ordinal))
                    return;
                _CreatedBy = value;
                RaisePropertyChanged(nameof(CreatedBy));
            }
        }

        [JsonProperty("createdAt")]
        public string CreatedAt
        {
            get { return _CreatedAt; }
            set
            {
                if (string.Equals(_CreatedAt, value, StringComparison.Ordinal))
                    return;
                _CreatedAt = value;
                RaisePropertyChanged(nameof(CreatedAt));
            }
        }

        /// <summary>
        /// Replacing Category with another instance notifies unless NewsCategoryDto's Equals says
        /// they are equal. That type does not override Equals, so this is reference identity.
        /// Editing the held category's fields raises that category's own notifications, not this
        /// one.
        /// </summary>
        [JsonProperty("category")]
        public NewsCategoryDto Category
        {
            get { return _Category; }
            set
            {
                if (Equals(_Category, value))
                    return;
                _Category = value;
                RaisePropertyChanged(nameof(Category));
            }
        }

        [JsonProperty("organisationId")]
        public string OrganisationId
        {
            get { return _OrganisationId; }
            set
            {
                if (string.Equals(_OrganisationId, value, StringComparison.Ordinal))
                    return;
                _OrganisationId = value;
                RaisePropertyChanged(nameof(OrganisationId));
            }
        }

        /// <summary>
        /// Likes is a string count, so arithmetic on it needs parsing. Being JsonIgnore, it is
        /// neither read from nor written to JSON.
        /// </summary>
        [JsonIgnore]
        public string Likes
        {
            get { return _Likes; }
            set
            {
                if (string.Equals(_Likes, value, StringComparison.Ordinal))
                    return;
                _Likes = value;
                RaisePropertyChanged(nameof(Likes));
            }
        }

        /// <summary>
        /// A bool compared with ==, so repeating the same value raises nothing.
        /// </summary>
        [JsonIgnore]
        public bool IsLiked
        {
            get { return _IsLiked; }
            set
            {
                if (_IsLiked == value)
                    return;
                _IsLiked = value;
                RaisePropertyChanged(nameof(IsLiked));
            }
        }

        /// <summary>
        /// CommentCount is text like Likes, kept out of JSON and filled by other code.
        /// </summary>
        [JsonIgnore]
        public string CommentCount
        {
            get { return _CommentCount; }
            set
            {
                if (string.Equals(_CommentCount, value, StringComparison.Ordinal))
                    return;
                _CommentCount = value;
                RaisePropertyChanged(nameof(CommentCount));
            }
        }
    }
}
