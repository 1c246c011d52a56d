/*
 * Holds one settable Token string, which stays null after the empty constructor until assigned.
 */
namespace One.Shared
{
    public class AuthenticationManager : IAuthenticationManager
    {

        #region properties 

        public string Token { get; set; }

        #endregion

        #region constructor / destructor 

        public AuthenticationManager()
        {
        }

        #endregion
    }
}
