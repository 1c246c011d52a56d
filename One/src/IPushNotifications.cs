/*
 * Registers for push notifications with an open id and logger, and unregisters without arguments.
 */
using Mitaro3Toolkit;

namespace One
{
    public interface IPushNotifications
    {
        void registerForPushNotifications(string openId, IMitaroLogger mitaroLogger);
        void UnregisterForPushNotification();

    }
}
