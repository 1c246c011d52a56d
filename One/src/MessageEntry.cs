/*
 * An Entry subclass that adds nothing; its constructor only calls base.
 */
using Xamarin.Forms;

namespace One
{
    public class MessageEntry : Entry
    {
        public MessageEntry()
            : base()
        {
        }
    }
}
