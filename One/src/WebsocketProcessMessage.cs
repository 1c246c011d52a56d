/*
 * Prism event carrying AntwortDto, distinct from WebsocketMessages, so each has its own
 * subscribers.
 */
using Prism.Events;

namespace One
{
    public class WebsocketProcessMessage : PubSubEvent<AntwortDto>
    {
    }
}
