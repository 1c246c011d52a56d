/*
 * Gives lazy, cached access to the IAuthenticationManager implementation that is registered with
 * the dependency service. The first successful lookup is kept, and later reads return it without
 * another lookup.
 */
using Mitaro3Toolkit;

namespace One
{
    public static class AuthenticationManager
    {
        static IAuthenticationManager _instance = null;
        public static IAuthenticationManager Instance
        {
            get
            {
                if (_instance == null)
                {
                    if (DependencyServiceManager.DependencyService != null)
                    {
                        _instance = DependencyServiceManager.DependencyService.Get<IAuthenticationManager>();
                    }
                    else
                    {
                        // Nothing is cached on this path, so a later read tries the lookup again
                        // once the dependency service is set.
                        return null;
                    }
                }
                return _instance;
            }
        }
    }
}
