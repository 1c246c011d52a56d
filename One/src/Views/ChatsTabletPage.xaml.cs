/*
 * Shows chats in a master-detail page that splits into both panes only in landscape. It starts
 * with a detail page that asks the user to choose a chat.
 */
namespace One.Views
{
    using One.ViewModels;
    using Prism.Navigation;
    using Prism.Navigation.TabbedPages;
    using Xamarin.Forms;
    using Xamarin.Forms.Xaml;

    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ChatsTabletPage : MasterDetailPage
    {
        public ChatsTabletPage()
        {
            Title = "Chat";

            // In portrait only one pane is visible at a time; in landscape master and detail sit
            // side by side.
            MasterBehavior = MasterBehavior.SplitOnLandscape;
            var contentPage = new ContentPage();

            contentPage.Content = new StackLayout
            {
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.Center,
                Children =
                {
                    new Label
                    {
                        // A placeholder prompt that stays until a chat is chosen and the detail is
                        // replaced.
                        Text = "Wählen Sie einen Chat aus",
                        FontSize = Device.GetNamedSize(NamedSize.Large, typeof(Label))
                    }
                }
            };
            Detail = contentPage;
        }
    }
}
