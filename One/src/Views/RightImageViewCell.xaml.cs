/*
 * Cell for an image message: tapping the image runs the page view model's layout-tap command, then
 * opens that message's image.
 */
using One.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace One.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class RightImageViewCell : ViewCell
    {
        public RightImageViewCell()
        {
            InitializeComponent();

            StyleId = "none";
            View.BackgroundColor = Color.Transparent;
            // On Android, the view's existing recognizers are replaced by a single tap recognizer
            // with no handler attached.
            if (Device.RuntimePlatform == "Android")
            {
                View.GestureRecognizers.Clear();
                View.GestureRecognizers.Add(new TapGestureRecognizer());
            }
        }

        void Handle_Tapped(object sender, System.EventArgs e)
        {
            var cachedImage = sender as FFImageLoading.Forms.CachedImage;
            var message = cachedImage.BindingContext as MessageDto;
            // The page view model is read from the ListView two parents above the cell's view.
            var viewModel = (View.Parent.Parent as ListView).BindingContext as MessagePhonePageViewModel;
            viewModel.LayoutTapCommand.Execute();

            viewModel.OpenImageCommand.Execute(message.image);
        }
    }
}
