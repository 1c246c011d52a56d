/*
 * A list cell for a message image: when the image is tapped, the page view model's layout-tap
 * command runs, then the image opens.
 */
using System;
using FFImageLoading.Forms;
using One.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace One.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LeftImageViewCell : ViewCell
    {
        public LeftImageViewCell()
        {
            InitializeComponent();

            StyleId = "none";

            if (Device.RuntimePlatform == "Android")
            {
                // On Android, the recognizers on the cell's view are replaced by one plain tap
                // recognizer.
                View.GestureRecognizers.Clear();
                View.GestureRecognizers.Add(new TapGestureRecognizer());
            }
        }

        private void Handle_Tapped(object sender, EventArgs e)
        {
            var element = (sender as CachedImage).BindingContext as MessageDto;

            // The ListView sits two parents above the cell's view, and its binding context
            // provides both commands.
            var vm = (View.Parent.Parent as ListView).BindingContext as
                MessagePhonePageViewModel;

            vm.LayoutTapCommand.Execute();

            vm.OpenImageCommand.Execute(element.image);
        }
    }
}
