/*
 * Prism event carrying a KlientDto, exchanged through IEventAggregator.
 */
using Prism.Events;

namespace One
{
    public class SelectPatientPageSwipe : PubSubEvent<KlientDto>
    {
    }
}
