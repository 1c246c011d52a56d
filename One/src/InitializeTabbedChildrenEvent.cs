/*
 * Prism event carrying NavigationParameters, which the tabbed page view model publishes on
 * navigation.
 */
using Prism.Events;
using Prism.Navigation;

namespace One
{
    public class InitializeTabbedChildrenEvent : PubSubEvent<NavigationParameters>
    {
    }
}
