/*
 * Holds the current user's data, an auth token and a push notification token as settable
 * properties with no logic.
 */
using Mitaro3Toolkit;

namespace One.Shared
{
    public class CurrentUserManager : ICurrentUserManager
    {
        public CurrentUserManager()
        {
        }

        public UserDto CurrentUser { get; set; }
        
        public string Token { get; set; }

        public string PushNotificationToken { get; set; }
    }
}
