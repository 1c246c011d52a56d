using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using FFImageLoading.Forms;
using One.ViewModels;
using Mitaro3Toolkit;

namespace One.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ChatInformationPage : ContentPage
    {
        public ChatInformationPage()
        {
            InitializeComponent();
            // The participant row is the one of ChatInformationPage.ParticipantRow.xaml.cs (status
            // dot, admin badge, read marker, remove action), whose handlers are below.
            listViewUsers.ItemTemplate = new DataTemplate(new ParticipantItemTemplate { root = this }.LoadDataTemplate);

            NavigationPage.SetBackButtonTitle(this, "");
            NavigationPage.SetHasNavigationBar(this, false);
        }

        protected override void OnAppearing()
        {
            (BindingContext as IPageNavigationAware)?.OnAppearing();
        }

        protected override void OnDisappearing()
        {
            (BindingContext as IPageNavigationAware)?.OnDisappearing();
        }

        void Handle_ItemTapped(object sender, Xamarin.Forms.ItemTappedEventArgs e)
        {
            // A tapped item that is not a UserDto is passed on as null.
            var teilnehmer = e.Item as UserDto;
            ((ChatInformationPageViewModel)BindingContext).OnItemSelected(teilnehmer);
        }

        void Handle_ContextAction_Clicked(object sender, EventArgs e)
        {
            ((ChatInformationPageViewModel)BindingContext).OnDeleteTeilnehmerClicked((UserDto)((MenuItem)sender).CommandParameter);
        }

        async void Handle_ImageTapped(object sender, EventArgs e)
        {
            // The view model is taken from the tapped image's BindingContext, not the page's.
            await ((ChatInformationPageViewModel)(sender as CachedImage).BindingContext).OnImageTapped();
        }

        void Handle_BackTapped(object sender, EventArgs e)
        {
            ((ChatInformationPageViewModel)BindingContext).OnBackClicked();
        }

        void Handle_BindingContextChanged(object sender, EventArgs e)
        {
            base.OnBindingContextChanged();

            // A cell the list lets go of (its participant set to null) is no row any more and
            // must not take the hide flag meant for the add row.
            if (BindingContext == null || ((ViewCell)sender).BindingContext == null)
                return;

            // The sender is the participant's ViewCell, but BindingContext here is the page's, so
            // the owner and hide checks read the page's view model, not the cell's participant.
            var cell = (ViewCell)sender;

            // Only the chat owner may remove participants; for anyone else the cell's delete
            // action is removed.
            if (((ChatInformationPageViewModel)BindingContext).IsOwner == false)
                cell.ContextActions.Clear();

            // A set flag strips this one cell's actions and is reset at once, so later cells keep
            // theirs.
            if (((ChatInformationPageViewModel)BindingContext).HideContextAction)
            {
                cell.ContextActions.Clear();
                ((ChatInformationPageViewModel)BindingContext).HideContextAction = false;
            }
        }
    }
}
