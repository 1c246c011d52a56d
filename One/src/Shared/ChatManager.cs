/*
 * Holds two ChatDto references, one for a created chat and one for a selected chat.
 */
using Mitaro3Toolkit;

namespace One.Shared
{
    public class ChatManager : IChatManager
    {
        public ChatManager()
        {
        }

        public ChatDto CreatedChatDto { get; set; }

        public ChatDto SelectedChatDto { get; set; }
    }
}
