// Stands in for ImageCircle.Forms.Plugin.Abstractions.CircleImage; the app writes it in XAML
// (BorderColor="White", BorderThickness="2", Source, DataTriggers setting CircleImage.Source) and
// in C# (new CircleImage { Aspect, BorderColor, BorderThickness, Source, ... }, Measure).
using Xamarin.Forms;

namespace ImageCircle.Forms.Plugin.Abstractions
{
    /// <summary>
    /// An Image drawn cropped to a circle, with a ring of BorderThickness in BorderColor.
    /// </summary>
    public class CircleImage : Image
    {
        public static readonly BindableProperty BorderColorProperty =
            BindableProperty.Create(nameof(BorderColor), typeof(Color), typeof(CircleImage), Color.Default);

        public static readonly BindableProperty BorderThicknessProperty =
            BindableProperty.Create(nameof(BorderThickness), typeof(float), typeof(CircleImage), 0f);

        public Color BorderColor
        {
            get { return (Color)GetValue(BorderColorProperty); }
            set { SetValue(BorderColorProperty, value); }
        }

        public float BorderThickness
        {
            get { return (float)GetValue(BorderThicknessProperty); }
            set { SetValue(BorderThicknessProperty, value); }
        }
    }
}
