/*
 * Registered as the IContextManager dependency; closing finishes whichever Android action mode was
 * last stored in the static property, if there is one.
 */
using Android.App;
using Android.Support.V7.View;
using One.Droid;
using Xamarin.Forms;

[assembly: Dependency(typeof(ContextManager))]
namespace One.Droid
{
    public class ContextManager : IContextManager
    {
        public static ActionMode LastActionMode { get; set; }

        public void CloseLastContextMenu()
        {
            LastActionMode?.Finish();
        }
    }
}
