using Newtonsoft.Json;
using Xamarin.Auth;
using Mitaro3Toolkit.Shared;

namespace One.Shared
{
    /// <summary>
    /// Token and current user are not stored in this class; it only forwards them to the
    /// CurrentUserManager singleton.
    /// </summary>
    public class AccountInformation  : Mitaro3Toolkit.Shared.AccountInformation, IAccountInformation
    {
        public void SetToken(string token)
        {
            CurrentUserManager.Instance.Token = token;
        }

        public string GetToken()
        {
            return CurrentUserManager.Instance.Token;
        }

        public UserDto GetCurrentUser()
        {
            return CurrentUserManager.Instance.CurrentUser;
        }

        public void SetCurrentUser(UserDto user)
        {
            CurrentUserManager.Instance.CurrentUser = user;
        }
    }
}
