/*
 * Hides the soft keyboard for the focused window of the current activity and then clears focus
 * from that activity's view tree.
 */
using Android.Content;
using Android.Views.InputMethods;
using Android.App;
using Plugin.CurrentActivity;

namespace One.Droid
{
    public class KeyboardHelper : IKeyboardHelper
    {
        public KeyboardHelper()
        {

        }


        /// <summary>
        /// Acts on the current activity; before any activity has started, the call does nothing.
        /// </summary>
        public void hideKeyboard()
        {
            Context context = CrossCurrentActivity.Current.Activity ?? Android.App.Application.Context;
            // The application context is not an Activity, so when it is the fallback the type
            // check below skips all work.
            var imm = context.GetSystemService(Context.InputMethodService) as InputMethodManager;
            if (imm != null && context is Activity)
            {
                var activity = context as Activity;
                // With no focused view, the token is null and that null is passed on as is.
                var token = activity.CurrentFocus?.WindowToken;
                imm.HideSoftInputFromWindow(token, HideSoftInputFlags.None);
                // Focus is cleared after hiding, so the focused entry no longer holds focus once
                // the keyboard is gone.
                activity.Window.DecorView.ClearFocus();
            }
        }
    }
}
