/*
 * Builds a list cell from its compiled XAML, sets its style id to a fixed value, and on Android
 * replaces the view's gesture recognizers with one tap recognizer that has no handler attached.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace One.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SystemViewCell : ViewCell
    {
        public SystemViewCell()
        {
            InitializeComponent();

            StyleId = "none";

            if (Device.RuntimePlatform == "Android")
            {
                View.GestureRecognizers.Clear();
                View.GestureRecognizers.Add(new TapGestureRecognizer());
            }

        }
    }
}
