/*
 * Shows chats in a master-detail page for tablets and hides its navigation bar. When a
 * ChatsPhonePageViewModel sends "ChatDeleted", the detail is replaced with an empty page in the
 * app background colour.
 */
using System;

namespace One.Views
{
    using One.Services;
    using One.ViewModels;
    using Prism.Navigation;
    using Xamarin.Forms;
    using Xamarin.Forms.Xaml;

    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ChatsTabletMDPage : MasterDetailPage, IMasterDetailPageOptions
    {
        public ChatsTabletMDPage()
        {
            InitializeComponent();
            NavigationPage.SetHasNavigationBar(this, false);

            MessagingCenter.Subscribe<ChatsPhonePageViewModel>(this, "ChatDeleted", sender =>
            {
                // The message may arrive off the UI thread, so Detail is swapped on the main
                // thread.
                Device.BeginInvokeOnMainThread(() =>
                {
                    Detail = new OneNavigationPage(new ContentPage
                    {
                        BackgroundColor = Color.FromHex(Settings.MitaroBackgroundColor),
                    });
                });
            });
        }

        public bool IsPresentedAfterNavigation
        {
            // The master pane stays shown after navigation on every idiom except phone.
            get => Device.Idiom != TargetIdiom.Phone;
        }
    }
}
