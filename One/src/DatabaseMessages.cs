/*
 * A Prism event with a string payload that signals database deletion or refreshed chats.
 */
using Prism.Events;

namespace One
{
    public class DatabaseMessages : PubSubEvent<string>
    {
        public const string DATABASE_DELETED = "DATABASE_DELETED";

        public const string CHATS_REFRESHED = "CHATS_REFRESHED";
    }
}
