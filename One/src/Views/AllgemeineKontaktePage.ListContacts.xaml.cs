/*
 * Code-behind for the contacts page that hides the navigation bar and forwards list events: a
 * tapped row goes to CommonUtils.LeaveListviewItem, a selected row to the view model's
 * OnListItemSelected.
 */
using System;
using Mitaro3Toolkit;
using One.ViewModels;
using Prism.Services;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace One.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AllgemeineKontaktePage
    {
        public AllgemeineKontaktePage()
        {
            InitializeComponent();
            NavigationPage.SetHasNavigationBar(this, false);
        }

        private async void ListContacts_OnItemTapped(Object sender, ItemTappedEventArgs e)
        {
            if (e == null) return;

            if (ListContacts != null)
            {
                await CommonUtils.LeaveListviewItem(e.Item, ListContacts);
            }
        }

        private void ListContacts_OnItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            // BindingContext must be this view model, or the cast throws; a selection that is no
            // UserDto becomes null and is ignored.
            AllgemeineKontaktePageViewModel vm = (AllgemeineKontaktePageViewModel)this.BindingContext;
            var user = e.SelectedItem as UserDto;
            vm.OnListItemSelected(user);
        }
    }
}
