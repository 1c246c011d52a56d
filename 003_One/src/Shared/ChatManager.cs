/*
 * Holds two settable ChatDto slots, created and selected. SqliteDtoFactory reads SelectedChatDto
 * when it builds message headers.
 */
namespace One.Shared
{
    public class ChatManager : IChatManager
    {
        #region interface implementation 

        public ChatDto CreatedChatDto { get; set; }

        public ChatDto SelectedChatDto { get; set; }

        #endregion
    }
}
