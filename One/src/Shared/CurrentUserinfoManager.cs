/*
 * Holds the current user's UserinfoDto as one settable property with no logic.
 */
using Mitaro3Toolkit;

namespace One.Shared
{
    public class CurrentUserinfoManager : ICurrentUserinfoManager
    {
        public CurrentUserinfoManager()
        {
        }

        public UserinfoDto CurrentUserinfo { get; set; }
    }
}
