/*
 * Holds a single settable long chat id used for push notifications.
 */
namespace One
{
    public interface IPushNotificationManager
    {
        long PushNotificationChatId { get; set; }
    }
}
