/*
 * Switches the tabs of this root page in answer to messaging-center messages and Prism navigation
 * parameters. The constructor subscribes four handlers, and each one moves its work onto the main
 * thread before touching the pages. Three handlers react to "ChatCreated" from different view
 * models and open the new chat in the tab at index 2. A fourth selects index 1. Tabs are addressed
 * by their position in Children, so reordering the XAML children changes which page each handler
 * reaches.
 */
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Prism.Navigation;

namespace One.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AppTabbedPage : TabbedPage, INavigatingAware
    {
        readonly ICurrentUserManager _currentUserManager;

        public AppTabbedPage()
        {
            InitializeComponent();
            _currentUserManager = CurrentUserManager.Instance;

            // Refreshes the chat list before looking up the chat, so that a newly created chat can
            // be found in Chats. If no chat matches the id, SelectedChatListItem is set to null.
            MessagingCenter.Subscribe<ViewModels.AllgemeineKontaktePageViewModel, ChatDto>(this, "ChatCreated", (sender, chatDto) =>
            {
                Device.BeginInvokeOnMainThread(async () =>
                {
                    CurrentPage = Children[2]; //OneNavigationPage
                    SelectedItem = Children[2];
                    var navigationPage = CurrentPage as OneNavigationPage;
                    if (navigationPage.CurrentPage is ChatsPhonePage)
                    {
                        var chatsPhonePage = navigationPage.CurrentPage as ChatsPhonePage;
                        var vm = chatsPhonePage.BindingContext as ViewModels.ChatsPhonePageViewModel;
                        await vm.RefreshLocalData(false);
                        var chat = vm.Chats.FirstOrDefault((c) => c.chatId == chatDto.chatId);
                        vm.SelectedChatListItem = chat;
                        // Calls the tap handler directly with a null sender, as if the user had
                        // tapped the item. It passes the received ChatDto, not the chat found in
                        // the list.
                        chatsPhonePage.Handle_ItemTapped(null, new ItemTappedEventArgs(null, chatDto));
                    }
                    else if (navigationPage.CurrentPage is MessagePhonePage)
                    {
                        CurrentPage = Children[2];
                    }
                });
            });

            // Unlike the handler above, this one takes the top of the tab's NavigationStack. If
            // the stack is empty, currentPage stays null and none of the branches run.
            MessagingCenter.Subscribe<ViewModels.UserInformationPageViewModel, ChatDto>(this, "ChatCreated", (sender, chatDto) =>
            {
                Device.BeginInvokeOnMainThread(async () =>
                {
                    CurrentPage = Children[2]; //OneNavigationPage
                    SelectedItem = Children[2];
                    Page currentPage = null;
                    var CurrentNavStack = (CurrentPage as OneNavigationPage).Navigation.NavigationStack;
                    if (CurrentNavStack != null && CurrentNavStack.Count > 0)
                    {
                        currentPage = CurrentNavStack.Last();

                    }
                    if (currentPage is ChatsPhonePage)
                    {
                        var chatsPhonePage = currentPage as ChatsPhonePage;
                        var vm = chatsPhonePage.BindingContext as ViewModels.ChatsPhonePageViewModel;
                        await vm.RefreshLocalData(false);
                        var chat = vm.Chats.FirstOrDefault((c) => c.chatId == chatDto.chatId);
                        vm.SelectedChatListItem = chat;
                        // Passes the chat found in the refreshed list, which may be null when no
                        // id matched.
                        chatsPhonePage.Handle_ItemTapped(null, new ItemTappedEventArgs(null, chat));
                    }
                    else if (currentPage is MessagePhonePage)
                    {
                        CurrentPage = Children[2];
                    }
                    else if (currentPage is UserInformationPage)
                    {
                        var vm = (currentPage as UserInformationPage).BindingContext as ViewModels.UserInformationPageViewModel;
                        // When the user information page is still on top, it opens the chat itself
                        // through its view model.
                        await vm.NavigateToChat(true);
                    }
                });
            });

            // Does not refresh or select a list item before opening the chat. It expects the tab's
            // current page to be ChatsPhonePage.
            MessagingCenter.Subscribe<ViewModels.ChatsCreatePageViewModel, ChatDto>(this, "ChatCreated", (sender, chatDto) =>
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    CurrentPage = Children[2]; //OneNavigationPage

                    var navigationPage = CurrentPage as OneNavigationPage;
                    var chatsPhonePage = navigationPage.CurrentPage as ChatsPhonePage;
                    chatsPhonePage.Handle_ItemTapped(null, new ItemTappedEventArgs(null, chatDto));
                });
            });

            MessagingCenter.Subscribe<ViewModels.DashboardPageViewModel>(this, "NewsWidgetTabbed", (sender) =>
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    // Changes CurrentPage only. Unlike the chat handlers, it leaves SelectedItem
                    // as it is.
                    CurrentPage = Children[1]; // Intranet News
                });
            });
        }

        /// <summary>
        /// Prism calls this before navigating to the page. The "NAVPARAMKEY_TAB" value is a key
        /// that pageMap turns into a child index; for example, a key mapped to 2 selects the chats
        /// tab. Missing parameters and unknown keys leave the selection unchanged.
        /// </summary>
        public void OnNavigatingTo(INavigationParameters parameters)
        {
            if (parameters != null)
            {
                if (parameters.TryGetValue<string>("NAVPARAMKEY_TAB", out string param))
                {
                    if (NavigationUriManager.Instance.pageMap.TryGetValue(param, out int page))
                    {
                        SelectedItem = Children[page];
                    }
                }
            }
        }
    }
}
