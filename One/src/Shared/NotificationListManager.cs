/*
 * Holds the notification list as an ObservableCollection, so bound views see items being added and
 * removed; the property stays null until it is assigned.
 */
using Mitaro3Toolkit;
using System.Collections.ObjectModel;

namespace One.Shared
{
    
    public class NotificationListManager : INotificationListManager
    {
        public NotificationListManager()
        {
        }

        public ObservableCollection<NotificationDataDto> NotificationList { get; set; }
    }

}
