/*
 * Android renderer for the Xamarin.Forms TimePicker that lets the base renderer set up its native
 * control and then sets that control's text size to 14 density-independent pixels.
 */
using Android.Content;
using Android.Util;
using Android.Widget;
using Xamarin.Forms.Platform.Android;
using static Android.Util.ComplexUnitType;
using TimePicker = Xamarin.Forms.TimePicker;

namespace One.Droid.Renderer
{
    /// <summary>
    /// Extends standard TimeRenderer and renders text with a custom size.
    /// </summary>
    public class OneTimePickerRenderer : TimePickerRenderer
    {
        public OneTimePickerRenderer(Context context) : base(context)
        {

        }

        protected override void OnElementChanged(ElementChangedEventArgs<TimePicker> e)
        {
            // The base call must run first because it creates Control; the cast below relies on
            // Control being a TextView.
            base.OnElementChanged(e);
            ((TextView)Control).SetTextSize(Dip, 14f);
        }
    }
}
