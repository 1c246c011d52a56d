namespace One
{
    /// <summary>
    /// Platform helper that closes the soft keyboard.
    /// </summary>
    public interface IKeyboardHelper
    {
        void hideKeyboard();
    }
}
