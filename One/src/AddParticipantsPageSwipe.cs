/*
 * Prism pub-sub event whose payload is a list of UserDto, exchanged through IEventAggregator.
 */
using Prism.Events;
using System.Collections.Generic;

namespace One
{
    public class AddParticipantsPageSwipe : PubSubEvent<List<UserDto>>
    {
    }
}
