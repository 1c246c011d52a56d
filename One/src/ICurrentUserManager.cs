namespace One
{
    public interface ICurrentUserManager
    {
        /// <summary>
        /// Exposes a settable user and two settable tokens, one for push.
        /// </summary>
        UserDto CurrentUser { get; set; }
        string Token { get; set; }
        string PushNotificationToken { get; set; }
    }
}
