/*
 * Lazily resolves the ICurrentWidgetManager implementation through the dependency service. The
 * class is not static, but all of its state lives in the static cached instance.
 */
using Mitaro3Toolkit;

namespace One
{
    public class CurrentWidgetManager
    {
        private static ICurrentWidgetManager _instance = null;
        public static ICurrentWidgetManager Instance
        {
            get
            {
                if (_instance == null)
                {
                    if (DependencyServiceManager.DependencyService != null)
                    {
                        _instance = DependencyServiceManager.DependencyService.Get<ICurrentWidgetManager>();
                    }
                    else
                    {
                        // Nothing is cached here, so the lookup repeats on a later read.
                        return null;
                    }
                }
                return _instance;
            }
        }
    }
}
