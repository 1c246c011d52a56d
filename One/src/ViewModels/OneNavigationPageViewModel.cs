/*
 * Holds two badge counts as strings for binding and keeps them current through Xamarin.Forms
 * MessagingCenter subscriptions made in the constructor. Each message name is subscribed once per
 * sender type, because MessagingCenter only delivers to subscribers whose declared sender type
 * matches the one the message was sent with. "MESSAGE_UPDATE_BADGE_COUNT" fills BadgeCount and
 * "DASHBOARD_UPDATE_BADGE_COUNT" fills DashboardBadgeCount. The navigation callbacks do nothing.
 */
using Prism.Mvvm;
using Prism.Navigation;
using Xamarin.Forms;

namespace One.ViewModels
{
    public class OneNavigationPageViewModel : BindableBase, INavigationAware
    {
        string _badgeCount;
        string _dashboardBadgeCount;

        public OneNavigationPageViewModel()
        {
            // Both counts start as empty strings, so a bound badge shows no text until the first
            // message arrives.
            BadgeCount = "";
            DashboardBadgeCount = "";

            MessagingCenter.Subscribe<BindableBase, long>(this, "MESSAGE_UPDATE_BADGE_COUNT", (sender, badgeCount) =>
            {
                // The long payload is turned into text, so a count of 3 becomes "3".
                BadgeCount = badgeCount.ToString();
            });

            MessagingCenter.Subscribe<ISqliteHelper, long>(this, "MESSAGE_UPDATE_BADGE_COUNT", (sender, badgeCount) =>
            {
                BadgeCount = badgeCount.ToString();
            });

            MessagingCenter.Subscribe<INotificationWebsocketManager, long>(this, "DASHBOARD_UPDATE_BADGE_COUNT", (sender, dashboardBadgeCount) =>
            {
                DashboardBadgeCount = dashboardBadgeCount.ToString();
            });
            
            MessagingCenter.Subscribe<BindableBase, long>(this, "DASHBOARD_UPDATE_BADGE_COUNT", (sender, dashboardBadgeCount) =>
            {
                DashboardBadgeCount = dashboardBadgeCount.ToString();
            });
            
        }

        public string BadgeCount
        {
            get { return _badgeCount; }
            set
            {
                // The ordinal comparison skips unchanged values, so no change notification is
                // raised when the same count arrives again.
                if (string.Equals(_badgeCount, value, System.StringComparison.Ordinal)) return;
                SetProperty(ref _badgeCount, value);
            }
        }

        public string DashboardBadgeCount
        {
            get { return _dashboardBadgeCount; }
            set
            {
                if (string.Equals(_dashboardBadgeCount, value, System.StringComparison.Ordinal)) return;
                SetProperty(ref _dashboardBadgeCount, value);
            }
        }


        public void OnNavigatedFrom(INavigationParameters parameters)
        {
        }

        public void OnNavigatedTo(INavigationParameters parameters)
        {
        }

        public void OnNavigatingTo(INavigationParameters parameters)
        {
        }
    }
}
