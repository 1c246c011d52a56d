/*
 * Prism event type that publishes AntwortDto answers to its subscribers.
 */
using Prism.Events;

namespace One
{
    public class WebsocketMessages : PubSubEvent<AntwortDto>
    {
    }
}
