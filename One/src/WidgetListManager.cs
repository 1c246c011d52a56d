/*
 * Lazily resolves the IWidgetListManager implementation from the dependency service. The public
 * constructor creates a stateless object, because the cached instance is static.
 */
using Mitaro3Toolkit;

namespace One
{
    public class WidgetListManager
    {
        public WidgetListManager()
        {
        }

        private static IWidgetListManager _instance = null;
        public static IWidgetListManager Instance
        {
            get
            {
                if (_instance == null)
                {
                    if (DependencyServiceManager.DependencyService != null)
                    {
                        _instance = DependencyServiceManager.DependencyService.Get<IWidgetListManager>();
                    }
                    else
                    {
                        // Nothing is cached, so the lookup is retried on the next read.
                        return null;
                    }
                }
                return _instance;
            }
        }
    }
}
