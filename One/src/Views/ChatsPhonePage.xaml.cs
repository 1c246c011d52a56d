/*
 * Code-behind for a phone page that shows either a chat list or a tour list and slides between
 * them. Taps and context actions are forwarded to the ChatsPhonePageViewModel held in
 * BindingContext. That context is cast directly, so it must be set before any handler runs. Each
 * filter tap runs a view-model command and then one of two mirrored animations, which share a
 * semaphore so that only one switch sequence runs at a time. The constructor records the chat
 * list's starting offset as the resting point for both lists, then queues the switch to the chat
 * view.
 */
using System;
using System.Threading;
using Mitaro3Toolkit;
using One.ViewModels;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using FFImageLoading.Forms;

namespace One.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ChatsPhonePage : ContentPage
    {
        /// <summary>
        /// Taken from listViewChats only but reused for listViewTouren, so both lists are treated
        /// as sharing one layout position.
        /// </summary>
        private double listsRestingX = 0;
        private double listsRestingY = 0;
        /// <summary>
        /// An initial and maximum count of 1 lets only one animation sequence hold it at a time.
        /// </summary>
        private readonly SemaphoreSlim animationLock = new SemaphoreSlim(1, 1);

        public ChatsPhonePage()
        {
			InitializeComponent();
            // Must follow InitializeComponent, which creates listViewChats.
            listsRestingX = listViewChats.TranslationX;
            listsRestingY = listViewChats.TranslationY;

			NavigationPage.SetBackButtonTitle(this, "");
            NavigationPage.SetHasNavigationBar(this, false);

            // Queued on the main thread rather than run inline, so the first animation starts only
            // after construction has finished.
            Device.BeginInvokeOnMainThread(() =>
			{
                AnimateToChatansicht();
            });

		}


        public Action<ChatDto> ItemSelected
        {
            get => ((ChatsPhonePageViewModel)BindingContext).ItemSelected; set
            {
                // Compares with the getter's current value, so change notification is raised only
                // on a real change.
                if (Equals(ItemSelected, value)) return;
                ((ChatsPhonePageViewModel)BindingContext).ItemSelected = value;
                OnPropertyChanged(nameof(ItemSelected));
            }
        }

        private void Handle_ContextAction_Clicked(object sender, EventArgs e)
        {
            // Any exception, including a failed cast of sender, is swallowed so a failed delete
            // does not escape the menu click.
            try
            {
                ((ChatsPhonePageViewModel)BindingContext).OnDeleteChatClicked(((MenuItem)sender).CommandParameter as ChatDto);
            }
            catch (Exception)
            {
                //ignored
            }
        }

        public void Handle_ItemTapped(object sender, ItemTappedEventArgs e)
        {
            ((ChatsPhonePageViewModel)BindingContext).OnListItemSelected((ChatDto)e.Item);
        }

        private void Handle_ImageTapped(object sender, EventArgs e)
        {
            // The tapped image's own binding context is the row's item; if it is not a ChatDto,
            // null is passed on.
            ChatDto chat = (sender as CachedImage).BindingContext as ChatDto;
            ((ChatsPhonePageViewModel)BindingContext).OnImageClicked(chat);
        }

        #region PageLifecycle

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // Records this page's navigation path before the view model's appearing hook runs.
            NavigationUriManager.Instance.CurrentPageUri = "AppTabbedPage/OneNavigationPage/ChatsPhonePage";
            (BindingContext as IPageNavigationAware)?.OnAppearing();
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            (BindingContext as IPageNavigationAware)?.OnDisappearing();
        }

        #endregion

        #region New Chat View

        private void Handle_Filter_Chat_Tapped(object sender, EventArgs e)
        {
            ((ChatsPhonePageViewModel)BindingContext).ShowChatsCommand.Execute();
            AnimateToChatansicht();
        }

        private void Handle_Filter_Tour_Tapped(object sender, EventArgs e)
        {
            ((ChatsPhonePageViewModel)BindingContext).ShowTourenanzeigeCommand.Execute();
            AnimateToTouransicht();
        }

        private void Handle_TourTapped(object sender, ItemTappedEventArgs e)
        {
            ((ChatsPhonePageViewModel)BindingContext).OnTourSelected((ChatDto)e.Item);
        }

        private void Handle_HeaderTapped(object sender, EventArgs e)
        {
            TourChatGroup tourChatGroup = (sender as Grid).BindingContext as TourChatGroup;
            ((ChatsPhonePageViewModel)BindingContext).OnHeaderTapped(tourChatGroup);
        }

        private void AnimateToTouransicht()
        {
            // Each step awaits the previous one, so the lists move one after another. Repeated
            // taps queue another sequence, which waits for a running one to finish.
            Device.BeginInvokeOnMainThread(async () =>
            {
                await animationLock.WaitAsync();
                await listViewChats.ScaleTo(0.8, 100);
                // Moves the list left by its own width, e.g. resting X 0 and width 360 give a
                // target of -360, fully off-screen.
                await listViewChats.TranslateTo(listsRestingX - listViewChats.Width, listsRestingY, 50);
                // Visibility is swapped only after the outgoing list has left.
                listViewChats.IsVisible = false;
                listViewTouren.IsVisible = true;
                // A duration of 0 sets the opacity at once, so the incoming list is already
                // visible when it slides in.
                await listViewTouren.FadeTo(1, 0);
                await listViewTouren.TranslateTo(listsRestingX, listsRestingY, 100);
                await listViewTouren.ScaleTo(1, 100);
                await listViewChats.FadeTo(0, 250);
                // Parks the faded list at the right screen edge, so the next switch brings it in
                // from the right.
                await listViewChats.TranslateTo(App.ScreenWidth, listsRestingY, 0);
                // Lets the next queued sequence start.
                animationLock.Release();
            });
        }

        private void AnimateToChatansicht()
        {
            Device.BeginInvokeOnMainThread(async () =>
            {
                await animationLock.WaitAsync();
                await listViewTouren.ScaleTo(0.8, 100);
                await listViewTouren.TranslateTo(listsRestingX - listViewTouren.Width, listsRestingY, 50);
                listViewTouren.IsVisible = false;
                listViewChats.IsVisible = true;
                // Unlike the tour view, the chat list fades in over 100 ms rather than appearing
                // instantly.
                await listViewChats.FadeTo(1, 100);
                await listViewChats.TranslateTo(listsRestingX, listsRestingY, 100);
                await listViewChats.ScaleTo(1, 100);
                await listViewTouren.FadeTo(0, 250);
                await listViewTouren.TranslateTo(App.ScreenWidth, listsRestingY, 0);
                animationLock.Release();
            });
        }

        #endregion
    }
}
