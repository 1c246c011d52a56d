/*
 * Prism event carrying a bool, exchanged through IEventAggregator.
 */
using Prism.Events;

namespace One
{
    public class ShowWidgetShortnameEvent:PubSubEvent<bool>
    {
    }
}
