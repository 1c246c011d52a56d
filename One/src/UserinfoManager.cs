/*
 * Lazily resolves the IUserinfoManager implementation from the dependency service and caches the
 * first non-null result.
 */
using Mitaro3Toolkit;

namespace One
{
    public static class UserinfoManager
    {
        private static IUserinfoManager _instance = null;
        public static IUserinfoManager Instance
        {
            get
            {
                if (_instance == null)
                {
                    if (DependencyServiceManager.DependencyService != null)
                    {
                        _instance = DependencyServiceManager.DependencyService.Get<IUserinfoManager>();
                    }
                    else
                    {
                        // Returns null uncached, so a later read retries.
                        return null;
                    }
                }
                return _instance;
            }
        }
    }
}
