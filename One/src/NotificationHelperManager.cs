/*
 * Lazily resolves the INotificationHelperManager implementation from the dependency service. It
 * caches the first non-null result in a static field.
 */
using Mitaro3Toolkit;

namespace One
{
    public class NotificationHelperManager
    {
        private static INotificationHelperManager _instance = null;
        public static INotificationHelperManager Instance
        {
            get
            {
                if (_instance == null)
                {
                    if (DependencyServiceManager.DependencyService != null)
                    {
                        _instance = DependencyServiceManager.DependencyService.Get<INotificationHelperManager>();
                    }
                    else
                    {
                        // No value is stored, so the next read performs the lookup again.
                        return null;
                    }
                }
                return _instance;
            }
        }
    }
}
