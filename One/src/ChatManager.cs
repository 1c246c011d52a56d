/*
 * Lazily resolves the IChatManager implementation from the dependency service and caches it for
 * later reads.
 */
using Mitaro3Toolkit;

namespace One
{
    public static class ChatManager
    {
        private static IChatManager _instance = null;
        public static IChatManager Instance
        {
            get
            {
                if (_instance == null)
                {
                    if (DependencyServiceManager.DependencyService != null)
                    {
                        _instance = DependencyServiceManager.DependencyService.Get<IChatManager>();
                    }
                    else
                    {
                        // Returns null without caching, so the next read retries the lookup.
                        return null;
                    }
                }
                return _instance;
            }
        }
    }
}
