/*
 * Holds one chat id for push notifications; it is zero until set.
 */
using Mitaro3Toolkit;

namespace One.Shared
{
    public class PushNotificationManager : IPushNotificationManager
    {
        public PushNotificationManager()
        {
        }

        public long PushNotificationChatId { get; set; }
    }
}
