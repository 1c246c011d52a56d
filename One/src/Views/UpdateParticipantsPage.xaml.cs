/*
 * Code-behind for a Xamarin.Forms page listing users with checkboxes and a search bar. It forwards
 * text changes, taps, checkbox changes and page lifecycle to the view model held in
 * BindingContext. A row whose UserDto status is "alleListElement" acts as an all-entry and goes to
 * OnAlleToggled, while other rows go to OnUserTapped. The header and search-bar grids swap
 * visibility on search and cancel taps.
 */
using System;
using Mitaro3Toolkit;
using One.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace One.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class UpdateParticipantsPage : ContentPage
    {
        /// <summary>
        /// The as-cast gives null if BindingContext is not this view model type, and every handler
        /// calls this without a null check.
        /// </summary>
        UpdateParticipantsPageViewModel getViewModel()
        {
            return BindingContext as UpdateParticipantsPageViewModel;
        }

        void Handle_TextChanged(object sender, Xamarin.Forms.TextChangedEventArgs e)
        {
            getViewModel().OnTextChanged(e.NewTextValue);
        }

        void Handle_Checked(object sender, EventArgs e)
        {
            // Any failure, such as a sender that is not a OneCheckbox or a row without a UserDto,
            // is caught, so the change is dropped.
            try
            {
                OneCheckbox checkBox = sender as OneCheckbox;
                var itemTapped = checkBox.BindingContext as UserDto;
                if (itemTapped.status == "alleListElement")
                {
                    // Passes the checkbox's new state, unlike the row-tap path, which calls the
                    // overload with no argument.
                    getViewModel().OnAlleToggled(checkBox.IsChecked);
                }
                else
                {
                    getViewModel().OnUserTapped(itemTapped);
                }
            }
            catch (Exception)
            {
            }
        }

        public UpdateParticipantsPage()
        {
            InitializeComponent();
            // Hides the system navigation bar, so back navigation goes through Handle_BackTapped.
            NavigationPage.SetHasNavigationBar(this, false);
        }

        protected override void OnAppearing()
        {
            // Lifecycle calls reach the view model only if it implements IPageNavigationAware.
            base.OnAppearing();
            (BindingContext as IPageNavigationAware)?.OnAppearing();
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            (BindingContext as IPageNavigationAware)?.OnDisappearing();
        }

        void Handle_OnUserTapped(object sender, System.EventArgs e)
        {
            Grid content = sender as Grid;
            UserDto itemTapped = content.BindingContext as UserDto;
            if (itemTapped.status == "alleListElement")
            {
                getViewModel().OnAlleToggled();
            }
            else
            {
                // Finds the row's checkbox among the grid children by the position arguments 0 and
                // 2, then flips it so it matches the tap.
                var checkbox = CommonUtils.GetViewFromGrid(content.Children, 0, 2) as OneCheckbox;
                checkbox.IsChecked = !checkbox.IsChecked;
                getViewModel().OnUserTapped(itemTapped);
            }
        }

        void Handle_BackTapped(object sender, System.EventArgs e)
        {
            getViewModel().OnBackClicked();
        }

        void Handle_SearchTapped(object sender, System.EventArgs e)
        {
            gridPageHeader.IsVisible = false;
            gridSearchBar.IsVisible = true;
        }

        void Handle_SpeichernTapped(object sender, System.EventArgs e)
        {
            // Save runs the view model's UpdateCommand directly from code rather than through a
            // binding.
            getViewModel().UpdateCommand.Execute();
        }

        void Handle_AbbrechenTapped(object sender, System.EventArgs e)
        {
            // Undoes Handle_SearchTapped by showing the header again.
            gridSearchBar.IsVisible = false;
            gridPageHeader.IsVisible = true;
        }
    }
}
