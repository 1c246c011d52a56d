/*
 * Holds a settable chat id, PushNotificationChatId, which starts at zero.
 */
namespace One.Shared
{
    public class PushNotificationManager : IPushNotificationManager
    {
        public long PushNotificationChatId { get; set; }
    }
}
