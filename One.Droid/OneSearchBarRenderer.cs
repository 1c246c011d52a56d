/*
 * Replaces the renderer of every SearchBar on Android, removing the native SearchView's background
 * and both of its search icons. Those icons are private to SearchView, so removeSearchIcon reaches
 * them through Java reflection and the platform view id.
 */
using Android.Content;
using Android.Widget;
using One.Droid;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Xamarin.Forms.Platform.Android.AppCompat;


[assembly: ExportRenderer(typeof(SearchBar), typeof(OneSearchBarRenderer))]
namespace One.Droid
{
    public class OneSearchBarRenderer : SearchBarRenderer
    {
        public OneSearchBarRenderer(Context context) : base(context)
        {
        }

        protected override void OnElementChanged(ElementChangedEventArgs<SearchBar> e)
        {
            base.OnElementChanged(e);

            SearchView searchView = Control;
            Control.Background = null;

            removeSearchIcon();
        }

        private void removeSearchIcon()
        {
            // Any exception stops the remaining steps and is not rethrown, so the search bar is
            // still shown with whatever icons are left.
            try
            {
                // The hint icon is held in the private mSearchHintIcon field; making it fully
                // transparent and zero-sized hides it inside the hint text.
                var mSearchView = Java.Lang.Class.FromType(typeof(SearchView));

                var mSearchHintIcon = mSearchView.GetDeclaredField("mSearchHintIcon");
                mSearchHintIcon.Accessible = true;
                var hintIconDrawable = (Android.Graphics.Drawables.Drawable)mSearchHintIcon.Get(Control);
                hintIconDrawable.SetAlpha(0);
                hintIconDrawable.SetBounds(0, 0, 0, 0);

               
                // The magnifier image is found by the platform id search_mag_icon, then hidden and
                // given zero size so it takes no space.
                int magId = Control.Resources.GetIdentifier("android:id/search_mag_icon", null, null);
                ImageView magImage = (ImageView)Control.FindViewById(magId);
                magImage.Visibility = Android.Views.ViewStates.Gone;
                magImage.SetImageDrawable(null);
                magImage.LayoutParameters = new LinearLayout.LayoutParams(0, 0);

            }
            catch (System.Exception error)
            {

            }
        }
    }
}
