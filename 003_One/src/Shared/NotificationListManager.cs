/*
 * Holds a settable observable collection of NotificationDataDto, which stays null until assigned.
 */
using Mitaro3Toolkit;
using System.Collections.ObjectModel;
using Xamarin.Forms;

namespace One.Shared
{
    public class NotificationListManager : INotificationListManager
    {
        #region properties

        public ObservableCollection<NotificationDataDto> NotificationList { get; set; }

        #endregion
    }
}
