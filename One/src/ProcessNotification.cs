/*
 * Prism event carrying a NotificationDataDto, exchanged through IEventAggregator.
 */
using Prism.Events;

namespace One
{
    public class ProcessNotification : PubSubEvent<NotificationDataDto>
    {
    }
}
