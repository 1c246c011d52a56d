using Mitaro3Toolkit;
using Mitaro3Toolkit.Shared;
using One.Shared.Models.Dto;
using Xamarin.Auth;

namespace One.Shared
{
	/// <summary>
	/// Stores the token and the current user on the shared CurrentUserManager instead of keeping
	/// its own copy.
	/// </summary>
	public class AccountInformation : Mitaro3Toolkit.Shared.AccountInformation, IAccountInformation
	{
        /// <summary>
        /// Speichert das Token
        /// </summary>
        /// <param name="token"></param>
        public void SetToken(string token)
        {
            // The value is shared app-wide through the singleton, so every reader sees the new
            // token right away.
            CurrentUserManager.Instance.Token = token;
        }

        /// <summary>
        /// Gibt das Token zurück
        /// </summary>
        /// <returns></returns>
        public string GetToken()
        {
            return CurrentUserManager.Instance.Token;
        }

		/// <summary>
		/// Gibt den aktuellen Benutzer zurück.
		/// </summary>
		/// <returns></returns>
		public UserDto GetCurrentUser()
		{
			// Returns the shared singleton's user object, so changes made through it are seen
			// everywhere.
			return CurrentUserManager.Instance.CurrentUser;
		}

		/// <summary>
		/// Speichert den übergebenen Benutzer als aktuellen Benutzer. 
		/// </summary>
		/// <param name="user"></param>
		public void SetCurrentUser(UserDto user)
		{
			CurrentUserManager.Instance.CurrentUser = user;
		}
	}
}
