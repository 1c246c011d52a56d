/*
 * Exposes a settable observable collection of notification DTOs, which raises change events.
 */
using System.Collections.ObjectModel;

namespace One
{
    public interface INotificationListManager
    {
        ObservableCollection<NotificationDataDto> NotificationList { get; set; }
    }
}
