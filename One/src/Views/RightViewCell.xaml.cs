/*
 * Builds a list cell from compiled XAML and, on Android, leaves its root view with one tap
 * recognizer that has no handler.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
namespace One.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class RightViewCell : ViewCell
    {
        #region CONSTRUCTORS
        public RightViewCell()
        {
            InitializeComponent();
            StyleId = "none";
            if (Device.RuntimePlatform == "Android")
            {
                // Clearing first drops whatever recognizers the XAML attached.
                View.GestureRecognizers.Clear();
                View.GestureRecognizers.Add(
                new TapGestureRecognizer());
            }

        }

        #endregion
    }
}
