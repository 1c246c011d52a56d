/*
 * A list cell built from its compiled XAML layout; on Android its constructor also replaces the
 * root view's gesture recognizers.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace One.Views
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class LeftViewCell : ViewCell
	{
		public LeftViewCell()
		{
			InitializeComponent();

            StyleId = "none";
            if (Device.RuntimePlatform == "Android")
            {
                // Any recognizers declared in the XAML are dropped, leaving one tap recognizer
                // with no command or handler attached.
                View.GestureRecognizers.Clear();
                View.GestureRecognizers.Add(new TapGestureRecognizer());
            }
        }
	}
}
