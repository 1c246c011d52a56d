/*
 * Prism event that publishes exceptions to its subscribers.
 */
using System;
using Prism.Events;

namespace One
{
    public class WebsocketErrorMessage : PubSubEvent<Exception>
    {
    }
}
