/*
 * Android renderer for the Xamarin.Forms DatePicker that lets the base renderer set up its native
 * control and then sets that control's text size to 14 density-independent pixels.
 */
using Android.Content;
using Android.Util;
using Android.Widget;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using static Android.Util.ComplexUnitType;
using DatePicker = Xamarin.Forms.DatePicker;

namespace One.Droid.Renderer
{
    /// <summary>
    /// Extends standard DatePickerRenderer and render textsize to 14dp.
    /// </summary>
    public class OneDatePickerRenderer : DatePickerRenderer
    {
        public OneDatePickerRenderer(Context context) : base(context)
        {

        }

        protected override void OnElementChanged(ElementChangedEventArgs<DatePicker> e)
        {
            // The base call must run first because it creates Control; the cast below relies on
            // Control being a TextView.
            base.OnElementChanged(e);
            ((TextView)Control).SetTextSize(Dip, 14f);
        }
    }
}
