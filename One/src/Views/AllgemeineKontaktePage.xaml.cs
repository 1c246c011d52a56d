/*
 * Code-behind for a contacts list page that hands its UI events on to the view model. Each handler
 * casts BindingContext to AllgemeineKontaktePageViewModel and passes a UserDto, taken either from
 * the event's item or from the sender's own BindingContext for row images and menu items. When the
 * page appears it stores its route in NavigationUriManager, then relays appearing and disappearing
 * to any IPageNavigationAware context. Because the casts are hard casts, BindingContext must be
 * that view model, or the handlers throw.
 */
using System;
using Prism.Navigation;
using Xamarin.Forms.Xaml;
using Prism;
using Prism.Ioc;
using Prism.DryIoc;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms;
using FFImageLoading.Transformations;
using Mitaro3Toolkit;
using One.ViewModels;


namespace One.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AllgemeineKontaktePage : ContentPage
    {
        public AllgemeineKontaktePage()
        {
            InitializeComponent();
            // Pages pushed on top of this one show an empty back-button title.
            NavigationPage.SetBackButtonTitle(this, "");
            NavigationPage.SetHasNavigationBar(this, false);

        }


        void Handle_ItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
			((AllgemeineKontaktePageViewModel)this.BindingContext).OnListItemSelected((UserDto)e.SelectedItem);
        }

        void Handle_TextChanged(object sender, Xamarin.Forms.TextChangedEventArgs e)
        {
            ((AllgemeineKontaktePageViewModel)this.BindingContext).OnTextChanged(e.NewTextValue);
        }

        void Handle_ItemTapped(object sender, ItemTappedEventArgs e)
        {
            ((AllgemeineKontaktePageViewModel)this.BindingContext).OnListItemSelected((UserDto)e.Item);
        }

        void Handle_ImageTapped(object sender, ItemTappedEventArgs e)
        {
            // The image sits inside a list row, so it inherits that row's UserDto; the as-casts
            // leave user null instead of throwing.
            UserDto user = (sender as FFImageLoading.Forms.CachedImage).BindingContext as UserDto;

            ((AllgemeineKontaktePageViewModel)this.BindingContext).OnImageClicked(user);

        }

        void Handle_Chat_Tapped(object sender, System.EventArgs e)
        {
            // Context menu items also inherit the row's UserDto as their BindingContext.
            UserDto user = (sender as MenuItem).BindingContext as UserDto;
            ((AllgemeineKontaktePageViewModel)this.BindingContext).OnChatTapped(user);
        }

        void Handle_Mail_Tapped(object sender, System.EventArgs e)
        {
			UserDto user = (sender as MenuItem).BindingContext as UserDto;
            ((AllgemeineKontaktePageViewModel)this.BindingContext).OnMailTapped(user);
        }

        void Handle_Phone_Tapped(object sender, System.EventArgs e)
        {
			UserDto user = (sender as MenuItem).BindingContext as UserDto;
            ((AllgemeineKontaktePageViewModel)this.BindingContext).OnPhoneTapped(user);
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

			// The route is recorded before the view model is told the page appeared.
			NavigationUriManager.Instance.CurrentPageUri = "AppTabbedPage/OneNavigationPage/AllgemeineKontaktePage";

			if (this.BindingContext is IPageNavigationAware navigationAware)
			{
				navigationAware.OnAppearing();
			}
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();

            if (this.BindingContext is IPageNavigationAware navigationAware)
            {
                navigationAware.OnDisappearing();
            }
        }

        void ListViewUsers_ItemAppearing(object sender, ItemVisibilityEventArgs e) {
			// Items that are not UserDto arrive as null and are passed on unchanged.
			UserDto item = e.Item as UserDto;
			((AllgemeineKontaktePageViewModel)this.BindingContext).OnItemAppearing(item);            
        }
    }
}
