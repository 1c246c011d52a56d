/*
 * Code-behind for a compiled XAML page that hides its navigation bar and reads its binding context
 * as a NewsPageViewModel.
 */
using One.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace One.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class NewsPage : ContentPage
    {
        NewsPageViewModel ViewModel
        {
            // Yields null rather than throwing when the binding context is unset or another type.
            get { return BindingContext as NewsPageViewModel; }
        }

        public NewsPage()
        {
            InitializeComponent();

            NavigationPage.SetBackButtonTitle(this, "");
            NavigationPage.SetHasNavigationBar(this, false);
        }
    }
}
