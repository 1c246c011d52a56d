// Stands in for One.Droid.KeyboardHelper (One.Droid/KeyboardHelper.cs), which hides Android's soft
// keyboard. The host types through stdin and has no soft keyboard, so there is nothing to hide.
namespace One.Droid
{
    public class KeyboardHelper : IKeyboardHelper
    {
        public KeyboardHelper()
        {

        }

        public void hideKeyboard()
        {
        }
    }
}
