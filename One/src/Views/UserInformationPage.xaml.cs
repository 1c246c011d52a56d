/*
 * Shows a Xamarin.Forms page without a navigation bar and forwards its lifecycle events and tap
 * gestures to the view model set as its BindingContext. Appearing and disappearing reach that
 * context only if it implements IPageNavigationAware, while tap handlers cast it to
 * UserInformationPageViewModel.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
namespace One.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class UserInformationPage : ContentPage
    {
        /// <summary>
        /// Uses an as cast, so this yields null when the BindingContext is unset or of another
        /// type.
        /// </summary>
        ViewModels.UserInformationPageViewModel ViewModel
        {
            get
            {
                return this.BindingContext as ViewModels.UserInformationPageViewModel;
            }
        }
        public UserInformationPage()
        {
            InitializeComponent();

            // The empty title leaves pages pushed above this one with a text-less back button.
            NavigationPage.SetBackButtonTitle(this, "");
            // With the bar hidden, back navigation comes through Handle_BackTapped instead.
            NavigationPage.SetHasNavigationBar(this, false);
        }

        /// <summary>
        /// The null-conditional call makes this a no-op for contexts without the interface.
        /// </summary>
        protected override void OnAppearing()
        {
            (BindingContext as Mitaro3Toolkit.IPageNavigationAware)?.OnAppearing();
        }

        protected override void OnDisappearing()
        {
            (BindingContext as Mitaro3Toolkit.IPageNavigationAware)?.OnDisappearing();
        }

        void Handle_Tapped(object sender, System.EventArgs e) => (BindingContext as ViewModels.UserInformationPageViewModel).ImageTappedCommand.Execute();

        void Handle_Chat_Tapped(object sender, System.EventArgs e)
        {
            (this.BindingContext as ViewModels.UserInformationPageViewModel).OnChatTapped();
        }

        void Handle_Mail_Tapped(object sender, System.EventArgs e)
        {
            (this.BindingContext as ViewModels.UserInformationPageViewModel).OnMailTapped();
        }

        void Handle_Phone_Tapped(object sender, System.EventArgs e)
        {
            (this.BindingContext as ViewModels.UserInformationPageViewModel).OnPhoneTapped();
        }

        void Handle_BackTapped(object sender, System.EventArgs e) => ViewModel.OnBackClickedCommand.Execute();
    }
}
