/*
 * A Prism event with a string payload; CACHE_EMPTIED is one payload value published through it.
 */
using Prism.Events;

namespace One
{
    public class CommonMessages : PubSubEvent<string>
    {
        public const string CACHE_EMPTIED = "CACHE_EMPTIED";
    }
}
