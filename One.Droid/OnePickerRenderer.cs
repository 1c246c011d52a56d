/*
 * Replaces the renderer of every Xamarin.Forms Picker on Android so its native control has no
 * background and 14 dip text.
 */
using Android.Content;
using Android.Content.Res;
using Android.Widget;
using One.Droid;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

[assembly: ExportRenderer(typeof(Picker), typeof(OnePickerRenderer))]
namespace One.Droid
{
    public class OnePickerRenderer : PickerRenderer
    {
        public OnePickerRenderer(Context context) : base(context)
        {
        }

        protected override void OnElementChanged(ElementChangedEventArgs<Picker> e)
        {
            base.OnElementChanged(e);

            // Clearing the background removes the native control's default drawing behind the
            // text.
            Control.Background = null;
            Control.SetTextSize(Android.Util.ComplexUnitType.Dip, 14);
        }
    }
}
