/*
 * Holds the current UserDto and two token strings, all null until assigned.
 */
namespace One.Shared
{
    public class CurrentUserManager : ICurrentUserManager
    {
        public UserDto CurrentUser { get; set; }
        public string Token { get; set; }
        public string PushNotificationToken { get; set; }
    }
}
