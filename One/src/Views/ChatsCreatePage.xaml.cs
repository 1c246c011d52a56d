using System;
using Prism.Navigation;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace One.Views
{
    /// <summary>
    /// Implement a view to select a contact for a new chat.
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ChatsCreatePage : ContentPage
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        public ChatsCreatePage()
        {
            // Loads the compiled XAML; it must run before anything touches the named elements or
            // the auto-wired BindingContext.
            InitializeComponent();

            // Sets title not to be visible in back.
            NavigationPage.SetBackButtonTitle(this, "");
            // The page draws its own header with a back button, so the platform navigation bar is
            // hidden to avoid showing two bars.
            NavigationPage.SetHasNavigationBar(this, false);
        }

        /// <summary>
        /// Event when the page is appearing.
        /// </summary>
        protected override void OnAppearing()
        {
            (BindingContext as Mitaro3Toolkit.IPageNavigationAware)?.OnAppearing();
        }

        /// <summary>
        /// Event when the page is disappearing.
        /// </summary>
        protected override void OnDisappearing()
        {
            (BindingContext as Mitaro3Toolkit.IPageNavigationAware)?.OnDisappearing();
        }

        /// <summary>
        /// Method to determine if a list item is selected.
        /// </summary>
        /// <param name="sender">The sender</param>
        /// <param name="e">The selected item event args.</param>
        private void Handle_ItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            ((ViewModels.ChatsCreatePageViewModel)BindingContext).OnListItemSelected((UserDto)e.SelectedItem);
        }

        /// <summary>
        /// Method to handle the text changed event.
        /// </summary>
        /// <param name="sender">The sender</param>
        /// <param name="e">The text changed event args.</param>
        private void Handle_TextChanged(object sender, TextChangedEventArgs e)
        {
            ((ViewModels.ChatsCreatePageViewModel)BindingContext).OnTextChanged(e.NewTextValue);
        }

        /// <summary>
        /// Method to handle the item tapped event.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The item tapped event args.</param>
        private void Handle_ItemTapped(object sender, ItemTappedEventArgs e)
        {
            ((ViewModels.ChatsCreatePageViewModel)BindingContext).OnListItemSelected((UserDto)e.Item);
        }

        /// <summary>
        /// Pull-to-refresh only starts the view model's command; the spinner stops when the view
        /// model clears IsRefreshing, which the list binds to.
        /// </summary>
        private void Handle_Refreshing(object sender, EventArgs e)
        {
            ((ViewModels.ChatsCreatePageViewModel)BindingContext).RefreshDataCommand.Execute();
        }
    }
}
