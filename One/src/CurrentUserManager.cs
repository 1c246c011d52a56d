/*
 * Lazily resolves the ICurrentUserManager implementation from the dependency service and keeps it
 * once found. Callers such as the user-information view model dereference it directly.
 */
using Mitaro3Toolkit;

namespace One
{
    public static class CurrentUserManager
    {
        private static ICurrentUserManager _instance = null;
        public static ICurrentUserManager Instance
        {
            get
            {
                if (_instance == null)
                {
                    if (DependencyServiceManager.DependencyService != null)
                    {
                        _instance = DependencyServiceManager.DependencyService.Get<ICurrentUserManager>();
                    }
                    else
                    {
                        // Nothing is stored here, so a later read repeats the lookup.
                        return null;
                    }
                }
                return _instance;
            }
        }
    }
}
