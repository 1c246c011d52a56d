/*
 * Prism pub-sub event whose payload is a bool, exchanged through IEventAggregator.
 */
using Prism.Events;

namespace One
{
    public class AddGroupEvent : PubSubEvent<bool>
    {
    }
}
