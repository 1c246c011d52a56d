/*
 * Lazily resolves the INotificationListManager implementation from the dependency service. The
 * public constructor creates an object with no state, because everything is held in the static
 * cache.
 */
using Mitaro3Toolkit;

namespace One
{
    public class NotificationListManager
    {
        public NotificationListManager()
        {
        }

        private static INotificationListManager _instance = null;
        public static INotificationListManager Instance
        {
            get
            {
                if (_instance == null)
                {
                    if (DependencyServiceManager.DependencyService != null)
                    {
                        _instance = DependencyServiceManager.DependencyService.Get<INotificationListManager>();
                    }
                    else
                    {
                        // Returns null without caching, so the lookup repeats later.
                        return null;
                    }
                }
                return _instance;
            }
        }
    }
}
