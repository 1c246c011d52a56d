using System;
using System.Threading.Tasks;

namespace One
{
    /// <summary>
    /// The stored account of the last user (credentials, login preference, last login date) and
    /// the token and current user of this session.
    /// </summary>
    public interface IAccountInformation
    {
        void SetToken(string token);
        string GetToken();
        UserDto GetCurrentUser();
        void SetCurrentUser(UserDto user);

        bool HasUser();
        bool IsNewUser(string user);
        string GetUsername();
        string GetPassword();
        /// <summary>
        /// The stored user and user info as JSON.
        /// </summary>
        string GetUser();
        string GetUserinfo();
        DateTime GetLastLoginDate();
        void SetLastLoginDate(DateTime date);
        Task<string> GetLoginPreference(string user);
        Task StoreLoginPreference(string loginPreference);
        Task<bool> HasOrganisationChanged(string mail, string organisation);
        Task StoreNewUser(string user, string password, string token, string isLoggedIn, string organisation, string userJson, string userinfoJson, string loginPreference);
        void ResetLastLoggedInUser();
    }
}
