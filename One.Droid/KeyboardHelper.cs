using Android.Content;
using Android.Views.InputMethods;
using Android.App;

namespace One.Droid
{
    public class KeyboardHelper : IKeyboardHelper
    {
        public KeyboardHelper()
        {

        }


        /// <summary>
        /// Acts only when the application context is itself an Activity; in any other case the call
        /// does nothing.
        /// </summary>
        public void hideKeyboard()
        {
            var context = Android.App.Application.Context;
            var imm = context.GetSystemService(Context.InputMethodService) as InputMethodManager;
            if (imm != null && context is Activity)
            {
                var activity = context as Activity;
                // With no focused view the token is null.
                var token = activity.CurrentFocus?.WindowToken;
                imm.HideSoftInputFromWindow(token, HideSoftInputFlags.None);
                activity.Window.DecorView.ClearFocus();
            }
        }
    }
}
