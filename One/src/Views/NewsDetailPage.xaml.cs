/*
 * Code-behind for a compiled XAML page that hides the navigation bar and sends taps on its own
 * back control to the bound view model's command.
 */
namespace One.Views {
    using Xamarin.Forms;
    using Xamarin.Forms.Xaml;
    
    
    [Xamarin.Forms.Xaml.XamlCompilationAttribute(Xamarin.Forms.Xaml.XamlCompilationOptions.Compile)]
    public partial class NewsDetailPage : Xamarin.Forms.ContentPage {
        
        private NewsDetailPageViewModel ViewModel {

            get {

                // Returns null when the binding context is some other type.
                return this.BindingContext as NewsDetailPageViewModel;

            }

        }

        public NewsDetailPage() {

            this.InitializeComponent();

            Xamarin.Forms.NavigationPage.SetBackButtonTitle(this, "");

            Xamarin.Forms.NavigationPage.SetHasNavigationBar(this, false);

        }

        private void Handle_BackTapped(object sender, System.EventArgs e) {

            // Expects a NewsDetailPageViewModel as the binding context by the time of the tap.
            this.ViewModel.OnBackClickedCommand.Execute();

        }
    }
}
