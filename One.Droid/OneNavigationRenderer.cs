/*
 * Android renderer for OneNavigationPage. It recolors the navigation bar whenever the current page
 * changes, and on each push it sets the context action bar's navigation icon to a cancel icon.
 * Both steps run after the base renderer has done its own work.
 */
using Android.Content;
using Android.Support.V4.Content;
using Android.Support.V7.Widget;
using One.Droid;
using One.Views;
using System.ComponentModel;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Xamarin.Forms.Platform.Android.AppCompat;

[assembly: ExportRenderer(typeof(OneNavigationPage), typeof(OneNavigationRenderer))]
namespace One.Droid
{
    public class OneNavigationRenderer : NavigationPageRenderer
    {
        public OneNavigationRenderer(Context context) : base(context)
        {

        }

        protected override void OnElementChanged(ElementChangedEventArgs<NavigationPage> e)
        {
            base.OnElementChanged(e);
        }

        protected override void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            base.OnElementPropertyChanged(sender, e);

            // A UserInformationPage gets its own bar colors from the application resources. Every
            // other page gets navBarBackgroundColor and navBarTextColor, so leaving that page
            // restores the standard colors.
            if (e.PropertyName == "CurrentPage")
            {
                OneNavigationPage navigationPage = sender as OneNavigationPage;
   
                if (navigationPage.CurrentPage.GetType() == typeof(UserInformationPage))
                {
                    navigationPage.BarBackgroundColor = (Color)Prism.PrismApplicationBase.Current.Resources["userInformationBackground"];
                    navigationPage.BarTextColor = (Color)Prism.PrismApplicationBase.Current.Resources["userInformationForeground"];
                }
                else
                {
                    navigationPage.BarBackgroundColor = (Color)Prism.PrismApplicationBase.Current.Resources["navBarBackgroundColor"];
                    navigationPage.BarTextColor = (Color)Prism.PrismApplicationBase.Current.Resources["navBarTextColor"];
                }
            }
        }

        protected override Task<bool> OnPushAsync(Page view, bool animated)
        {

            // The base push task is started first and returned unchanged, so the icon is set
            // without waiting for the push to finish.
            var updateContextActionBar = base.OnPushAsync(view, animated);
            var activity = (Android.App.Activity)Context;
            // The toolbar is looked up in the hosting activity; when the layout has no
            // ContextActionBar view, nothing changes.
            var toolbar = activity.FindViewById<Android.Support.V7.Widget.Toolbar>(Resource.Id.ContextActionBar);
            if (toolbar != null)
            {
                // Set cancel icon ('x')
                toolbar.NavigationIcon = ContextCompat.GetDrawable(activity, Resource.Drawable.cancel_selection_button_android);

            }
            return updateContextActionBar;
        }
    }
}
