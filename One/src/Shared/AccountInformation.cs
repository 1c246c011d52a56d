/*
 * Reads and writes the auth token and current user through the shared One.CurrentUserManager
 * singleton, so values set here are the ones all other users of that singleton see; everything
 * else comes from the inherited toolkit class.
 */
using Newtonsoft.Json;
using Mitaro3Toolkit.Shared;

namespace One.Shared
{
    public class AccountInformation  : Mitaro3Toolkit.Shared.AccountInformation, IAccountInformation
    {
        public void SetToken(string token)
        {
            One.CurrentUserManager.Instance.Token = token;
        }

        public string GetToken()
        {
            return One.CurrentUserManager.Instance.Token;
        }

        public UserDto GetCurrentUser()
        {
            return One.CurrentUserManager.Instance.CurrentUser;
        }

        public void SetCurrentUser(UserDto user)
        {
            One.CurrentUserManager.Instance.CurrentUser = user;
        }
    }
}
