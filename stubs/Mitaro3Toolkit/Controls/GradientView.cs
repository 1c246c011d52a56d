// Stands in for the Mitaro3Toolkit library: GradientView, written from the app's calls.
using Xamarin.Forms;

namespace Mitaro3Toolkit
{
    /// <summary>
    /// A vertical gradient from StartColor (top) to EndColor (bottom), laid over news images.
    /// </summary>
    public class GradientView : BoxView
    {
        public static readonly BindableProperty StartColorProperty = BindableProperty.Create(nameof(StartColor), typeof(Color), typeof(GradientView), Color.Transparent, propertyChanged: FarbeGeaendert);

        public static readonly BindableProperty EndColorProperty = BindableProperty.Create(nameof(EndColor), typeof(Color), typeof(GradientView), Color.Transparent, propertyChanged: FarbeGeaendert);

        public Color StartColor
        {
            get { return (Color)GetValue(StartColorProperty); }
            set { SetValue(StartColorProperty, value); }
        }

        public Color EndColor
        {
            get { return (Color)GetValue(EndColorProperty); }
            set { SetValue(EndColorProperty, value); }
        }

        public GradientView()
        {
            Verlauf();
        }

        private static void FarbeGeaendert(BindableObject bindable, object oldValue, object newValue)
        {
            ((GradientView)bindable).Verlauf();
        }

        private void Verlauf()
        {
            Background = new LinearGradientBrush(new GradientStopCollection
            {
                new GradientStop(StartColor, 0f),
                new GradientStop(EndColor, 1f)
            }, new Point(0, 0), new Point(0, 1));
        }
    }
}
