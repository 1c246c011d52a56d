/*
 * Lazily resolves the IPushNotificationManager implementation from the dependency service and
 * caches it once found.
 */
using Mitaro3Toolkit;

namespace One
{
    public static class PushNotificationManager
    {
        static IPushNotificationManager _instance = null;
        public static IPushNotificationManager Instance
        {
            get {
                if (_instance == null)
                {
                    if(DependencyServiceManager.DependencyService != null)
                    {
                        _instance = DependencyServiceManager.DependencyService.Get<IPushNotificationManager>();
                    }
                    else
                    {
                        // Null is returned uncached, so a later read retries the lookup.
                        return null;
                    }
                }
                return _instance; }
        }
    }
}
