/*
 * Code-behind for a page that hides the navigation bar and forwards its events to the binding
 * context. Appearing and disappearing go to the context only if it implements
 * IPageNavigationAware. Text changes, back taps and invite taps go to the
 * InviteContactsPageViewModel. Tapping a contact row toggles that row's checkbox.
 */
using System;
using Mitaro3Toolkit;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace One.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class InviteContactsPage : ContentPage
    {
        public InviteContactsPage()
        {
            InitializeComponent();
            // The back action comes from Handle_BackTapped, since the bar is hidden.
            NavigationPage.SetHasNavigationBar(this, false);
        }

        /// <summary>
        /// Because it uses as, this returns null when BindingContext is another type.
        /// </summary>
        private ViewModels.InviteContactsPageViewModel ViewModel => BindingContext as ViewModels.InviteContactsPageViewModel;

        protected override void OnAppearing()
        {
            (BindingContext as IPageNavigationAware)?.OnAppearing();
        }

        protected override void OnDisappearing()
        {
            (BindingContext as IPageNavigationAware)?.OnDisappearing();
        }

        private void Handle_TextChanged(object sender, TextChangedEventArgs e)
        {
            ((ViewModels.InviteContactsPageViewModel)BindingContext).OnTextChanged(e.NewTextValue);
        }

        private void Handle_OnContactTapped(object sender, EventArgs e)
        {
            Grid view = sender as Grid;
            // Takes the tapped row's child at grid position 0, 2.
            OneCheckbox checkbox = CommonUtils.GetViewFromGrid(view.Children, 0, 2) as OneCheckbox;
            checkbox.IsChecked = !checkbox.IsChecked;            
        }

        private void Handle_BackTapped(object sender, EventArgs e)
        {
            // Runs the view model's back command.
            ViewModel.OnBackClickedCommand.Execute();    
        }

        private void Handle_InviteTapped(object sender, EventArgs e)
        {
            ViewModel.InviteCommand.Execute();
        }

    }
}
