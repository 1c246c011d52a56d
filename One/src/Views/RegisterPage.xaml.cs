/*
 * Code-behind for a Xamarin.Forms registration page: when its web view heads to one fixed address,
 * it marks registration as successful on the bound view model and asks the view model to close the
 * web view.
 */
using System;
using One.ViewModels;
using Prism.Navigation;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace One.Views 
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class RegisterPage : ContentPage
    {
        private RegisterPageViewModel ViewModel
        {
            // Null when the binding context is any other type.
            get { return BindingContext as RegisterPageViewModel; }
        }

        public RegisterPage()
        {
            InitializeComponent();
        }

        private void webOnNavigating(object sender, WebNavigatingEventArgs e)
        {
            // Exact string comparison, so a change in case, an added query string or a missing
            // trailing slash is not treated as success.
            if (e.Url.ToString().Equals("https://portal.registration-service.example/"))
            {
                ViewModel.RegistrationSuccess = true;

                // The flag is set first, so it is already true when CloseWebView runs.
                ViewModel.CloseWebView();
            }
        }

        private void webOnEndNavigating(object sender, WebNavigatedEventArgs e)
        {
        }
    }
}
