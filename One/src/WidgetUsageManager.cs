/*
 * Lazily resolves the IWidgetUsageManager implementation from the dependency service. The public
 * constructor creates a stateless object, because the cached instance is static.
 */
using Mitaro3Toolkit;

namespace One
{
    public class WidgetUsageManager
    {
        public WidgetUsageManager()
        {
        }

        private static IWidgetUsageManager _instance = null;
        public static IWidgetUsageManager Instance
        {
            get
            {
                if (_instance == null)
                {
                    if (DependencyServiceManager.DependencyService != null)
                    {
                        _instance = DependencyServiceManager.DependencyService.Get<IWidgetUsageManager>();
                    }
                    else
                    {
                        // Null is returned uncached, so a later read repeats the lookup.
                        return null;
                    }
                }
                return _instance;
            }
        }
    }
}
