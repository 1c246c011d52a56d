/*
 * Code-behind for an options page that turns list taps and checkbox toggles into calls on the view
 * model held in BindingContext. Option taps are routed by comparing the tapped item's label with
 * localized resource strings. Each time the page appears, it records its route in the shared
 * navigation manager.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Mitaro3Toolkit;
using Xamarin.Essentials;
using ImageCircle.Forms.Plugin.Abstractions;
using One.ViewModels;

namespace One.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class OptionenPage : ContentPage
    {
        public OptionenPageViewModel ViewModel => BindingContext as OptionenPageViewModel;

        public OptionenPage()
        {
            InitializeComponent();
            // Pages pushed from here show an empty back button title, and this page hides its own
            // navigation bar.
            NavigationPage.SetBackButtonTitle(this, "");
            NavigationPage.SetHasNavigationBar(this, false);
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            // This is set on every appearance, so the route is current again after returning from
            // another page.
            NavigationUriManager.Instance.CurrentPageUri = "AppTabbedPage/OneNavigationPage/OptionenPage";
        }


        void Handle_ItemTapped(object sender, Xamarin.Forms.ItemTappedEventArgs e)
        {
            // The label must equal the resource text exactly. The first match runs its command and
            // returns, and a label that matches nothing is ignored.
            var optionen = e.Item as OptionenDto;

            if (optionen.Bezeichnung == AppResources.send_logdata)
            {
                ViewModel.SendLogsCommand.Execute();
                return;
            }

            if (optionen.Bezeichnung == AppResources.delete_db)
            {
                ViewModel.DeleteDbCommand.Execute();
                return;
            }

            if (optionen.Bezeichnung == AppResources.reset_sync_date)
            {
                ViewModel.ResetSyncDatumCommand.Execute();
                return;
            }

            if (optionen.Bezeichnung == AppResources.show_archived_chats)
            {
                ViewModel.ShowArchivedChatsCommand.Execute();
                return;
            }

            if (optionen.Bezeichnung == AppResources.benutzer_einladen)
            {
                ViewModel.InviteContactsCommand.Execute();
                return;
            }

            if (optionen.Bezeichnung == AppResources.benutzerinformationen)
            {
                ViewModel.ShowBenutzerinformationenCommand.Execute();
                return;
            }
        }

        void Handle_OnCheckedToggled(object sender, EventArgs e)
        {
            var checkbox = sender as OneCheckbox;
            // A tap on an already checked box re-checks it, so the same frequency is reported
            // again. The next condition is then always true.
            if (checkbox.IsChecked != true) //Gleiches zwei Mal auswählbar machen
                checkbox.IsChecked = true;
            if (checkbox.IsChecked==true)
                ViewModel.OnAnmeldehaeufigkeitSelected(checkbox.BindingContext as AnmeldehaeufigkeitDto);
        }



        void Handle_AnmeldehaeufigkeitItemTapped(object sender, Xamarin.Forms.ItemTappedEventArgs e)
        {
            ViewModel.OnAnmeldehaeufigkeitSelected(e.Item as AnmeldehaeufigkeitDto);
            // Clearing the selection lets the same row raise ItemTapped again.
            this.anmeldeHaeufigkeitListView.SelectedItem = null;
        }

        void Handle_OnWidgetShortnameCheckedToggled(object sender, EventArgs e)
        {
            var checkbox = sender as OneCheckbox;
            ViewModel.OnShowWidgetShortnameSelected(checkbox.IsChecked);
        }

        void Handle_WidgetShortnameLabelTapped(object sender, EventArgs e)
        {
            // The label acts as a toggle: a checked box yields false, which is then reported.
            ViewModel.IsShortnameSelected = !widgetShortnameCheckBox.IsChecked;
            ViewModel.OnShowWidgetShortnameSelected(ViewModel.IsShortnameSelected);
        }
    }
}
