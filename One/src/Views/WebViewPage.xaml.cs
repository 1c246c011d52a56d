using System;
using One.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace One.Views
{
    /// <summary>
    /// Shows the page of WebViewPageViewModel.Url; the busy flag follows the web view's loading.
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class WebViewPage : ContentPage
    {
        public WebViewPage()
        {
            InitializeComponent();
        }

        private void Handle_Navigating(object sender, WebNavigatingEventArgs e)
        {
            (BindingContext as WebViewPageViewModel)?.OnNavigating();
        }

        private void Handle_Navigated(object sender, WebNavigatedEventArgs e)
        {
            (BindingContext as WebViewPageViewModel)?.OnNavigated();
        }
    }
}
