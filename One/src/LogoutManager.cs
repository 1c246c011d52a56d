/*
 * Lazily resolves the ILogoutManager implementation from the dependency service and caches it
 * after the first successful lookup.
 */
using Mitaro3Toolkit;

namespace One
{
    public static class LogoutManager
    {
        static ILogoutManager _instance = null;
        public static ILogoutManager Instance
        {
            get
            {
                if (_instance == null)
                {
                    if (DependencyServiceManager.DependencyService != null)
                    {
                        _instance = DependencyServiceManager.DependencyService.Get<ILogoutManager>();
                    }
                    else
                    {
                        // Null is returned uncached, so a later read retries.
                        return null;
                    }
                }
                return _instance;
            }
        }
    }
}
