/*
 * Holds an authentication token as one settable property with no logic.
 */
using Mitaro3Toolkit;

namespace One.Shared
{
    public class AuthenticationManager : IAuthenticationManager
    {
        public AuthenticationManager()
        {
        }

        public string Token { get; set; }
    }
}
