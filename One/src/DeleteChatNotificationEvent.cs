/*
 * Prism pub-sub event whose payload is a long, exchanged through IEventAggregator.
 */
using Prism.Events;

namespace One
{
    public class DeleteChatNotificationEvent:PubSubEvent<long>
    {
    }
}
