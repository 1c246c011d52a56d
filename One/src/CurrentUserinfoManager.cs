/*
 * Lazily resolves the ICurrentUserinfoManager implementation from the dependency service and
 * caches the first non-null result for later reads.
 */
using Mitaro3Toolkit;

namespace One
{
    public static class CurrentUserinfoManager
    {
        private static ICurrentUserinfoManager _instance = null;
        public static ICurrentUserinfoManager Instance
        {
            get
            {
                if (_instance == null)
                {
                    if (DependencyServiceManager.DependencyService != null)
                    {
                        _instance = DependencyServiceManager.DependencyService.Get<ICurrentUserinfoManager>();
                    }
                    else
                    {
                        // Returns null uncached, so the lookup is retried on the next read.
                        return null;
                    }
                }
                return _instance;
            }
        }
    }
}
