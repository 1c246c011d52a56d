/*
 * Holds one settable UserinfoDto, CurrentUserinfo, which stays null until assigned.
 */
using Mitaro3Toolkit;
using Xamarin.Forms;

namespace One.Shared
{
    public class CurrentUserinfoManager : ICurrentUserinfoManager
    {
        public UserinfoDto CurrentUserinfo { get; set; }
    }
}
