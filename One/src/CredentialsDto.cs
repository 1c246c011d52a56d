/*
 * Carries a login name under "benutzername" and a UserDto under "user" as bindable properties.
 * Each setter returns early on an equal value, then stores the new one and raises its change
 * notification.
 */
using Newtonsoft.Json;
using Prism.Mvvm;

namespace One
{
    public class CredentialsDto : BindableBase
    {

        #region Properties

        [JsonProperty("benutzername")]
        public string benutzername
        {
            get => this._benutzername;
            set
            {
                if (string.Equals(this._benutzername, value, System.StringComparison.Ordinal))
                {
                    return;
                }
                this._benutzername = value;
                this.OnPropertyChanged(PropertyChangedArgs.benutzername);
            }
        }
        private string _benutzername;

        [JsonProperty("user")]
        public UserDto user
        {
            get => this._user;
            set
            {
                // object.Equals falls back to reference identity unless UserDto overrides it, so
                // an identical but newly deserialised user still raises a notification.
                if (Equals(this._user, value))
                {
                    return;
                }
                this._user = value;
                this.OnPropertyChanged(PropertyChangedArgs.user);
            }
        }
        private UserDto _user;

        #endregion

    }
}
