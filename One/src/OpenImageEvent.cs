/*
 * Prism event carrying NavigationParameters, exchanged through IEventAggregator.
 */
using Prism.Events;
using Prism.Navigation;

namespace One
{
    public class OpenImageEvent : PubSubEvent<NavigationParameters>
    {
    }
}
