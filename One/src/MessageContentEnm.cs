/*
 * Holds a single predefined pair of display title and message text for a notice shown to the user.
 */
namespace One
{
    public sealed class MessageContentEnm
    {
        public static readonly MessageContentEnm INTRANET_CHANGED = new MessageContentEnm("Intranetwechsel", "Sie haben das Intranet verlassen oder gewechselt, bitte melden Sie sich erneut an.");


        public readonly string Title;
        public readonly string Message;

        /// <summary>
        /// The constructor is private, so INTRANET_CHANGED is the only instance.
        /// </summary>
        private MessageContentEnm(string title, string message)
        {
            this.Title = title;
            this.Message = message;
        }
    }
}
