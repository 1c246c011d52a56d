/*
 * Bindable reply about likes: an error flag, the like count as a string under "likes", and an
 * isLiked flag. Each setter skips a value equal to the current one, then stores it and raises only
 * its own notification. No property here depends on another, so there are no extra announcements.
 */
using Newtonsoft.Json;
using Prism.Mvvm;

namespace One
{
    public class LikeDto: BindableBase
    {
        #region Properties

        [JsonProperty("error")]
        public bool Error
        {
            get => this._error;
            set
            {
                if (this._error == value)
                {
                    return;
                }
                this._error = value;
                this.OnPropertyChanged(PropertyChangedArgs.Error);
            }
        }
        private bool _error;

        [JsonProperty("likes")]
        public string Likes
        {
            get => this._likes;
            set
            {
                // Ordinal string comparison means "10" and "010" count as different values, and
                // the change raises a notification.
                if (string.Equals(this._likes, value, System.StringComparison.Ordinal))
                {
                    return;
                }
                this._likes = value;
                this.OnPropertyChanged(PropertyChangedArgs.Likes);
            }
        }
        private string _likes;

        [JsonProperty("isLiked")]
        public bool IsLiked
        {
            get => this._isLiked;
            set
            {
                if (this._isLiked == value)
                {
                    return;
                }
                this._isLiked = value;
                this.OnPropertyChanged(PropertyChangedArgs.IsLiked);
            }
        }
        private bool _isLiked;

        #endregion
    }
}
