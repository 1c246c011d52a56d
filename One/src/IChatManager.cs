/*
 * Exposes two settable chat slots, named created and selected.
 */
namespace One
{
    public interface IChatManager
    {
        ChatDto CreatedChatDto { get; set; }
        ChatDto SelectedChatDto { get; set; }
    }
}
