/*
 * Code-behind for a message page that connects view-model scroll callbacks to the message list and
 * forwards taps to view-model commands. The constructor installs a callback that scrolls to a
 * chosen index, and each appearance installs one that scrolls to the newest message. Both
 * callbacks do their scrolling on the main thread and set _canLoadMore afterwards; disappearing
 * clears the flag. Appearing and disappearing are also passed on to the binding context when it
 * implements IPageNavigationAware.
 */
using Mitaro3Toolkit;
using One.ViewModels;
using Prism.Logging;
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace One.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MessagePhonePage : ContentPage
    {
        /// <summary>
        /// Set true once a scroll callback has run and reset to false when the page disappears.
        /// </summary>
        bool _canLoadMore;

        /// <summary>
        /// Null when the binding context is not a MessagePhonePageViewModel.
        /// </summary>
        MessagePhonePageViewModel ViewModel
        {
            get { return BindingContext as MessagePhonePageViewModel; }
        }

        public MessagePhonePage()
        {
            InitializeComponent();
            NavigationPage.SetBackButtonTitle(this, "");
            NavigationPage.SetHasNavigationBar(this, false);

            // After InitializeComponent, BindingContext must already be a
            // MessagePhonePageViewModel, because assigning through a null ViewModel throws here.
            ViewModel.ScrollToPosition = () =>
            {
                if (ViewModel?.Messages != null)
                {
                    if (ViewModel?.Messages.Count > 0)
                    {
                        if (ViewModel?.ScrollToPositionIndex >= 0)
                        {
                            Device.BeginInvokeOnMainThread(() =>
                            {
                                try
                                {
                                    // An index past the end throws and is logged below, leaving
                                    // _canLoadMore unchanged. For example, an index of 10 with 10
                                    // messages is out of range.
                                    ListViewMessages.ScrollTo(ViewModel.Messages[ViewModel.ScrollToPositionIndex], ScrollToPosition.Start, false);
                                    _canLoadMore = true;
                                }
                                catch (Exception ex)
                                {
                                    ViewModel.GetLogger().Error(ex.Message, ex);
                                }
                            });
                        }
                    }
                }
            };
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            NavigationUriManager.Instance.CurrentSubPageUri = "MessagePhonePage";
            // Each appearance replaces the callback stored on the view model.
            ViewModel.refreshScrollDown = () =>  Device.BeginInvokeOnMainThread(() =>
            {
                if (ViewModel != null)
                {
                    if (ViewModel.Messages != null && ViewModel.Messages.Count > 0)
                    {
                        // With 5 messages, this scrolls to the item at index 4.
                        ListViewMessages.ScrollTo(ViewModel.Messages[ViewModel.Messages.Count - 1], ScrollToPosition.MakeVisible, false);

                    }

                    // Set even when the list is empty or null.
                    _canLoadMore = true;
                }
            });

            (BindingContext as IPageNavigationAware)?.OnAppearing();
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            _canLoadMore = false;
            (BindingContext as IPageNavigationAware)?.OnDisappearing();
        }

        void Handle_ItemAppearing(object sender, Xamarin.Forms.ItemVisibilityEventArgs e)
        {
        }

        /// <summary>
        /// These tap and item handlers only execute the matching view-model command.
        /// </summary>
        void TapGestureRecognizer_SendTapped(object sender, System.EventArgs e)
        {
            ViewModel.SendCommand.Execute();
        }

        void TapGestureRecognizer_AttachFileTapped(object sender, System.EventArgs e)
        {
            ViewModel.AddFileCommand.Execute();
        }

        void Handle_InfoTapped(object sender, System.EventArgs e)
        {
            ViewModel.ShowInformationCommand.Execute();
        }

        void Handle_BackTapped(object sender, System.EventArgs e)
        {
            ViewModel.OnBackClickedCommand.Execute();
        }

        void Handle_ItemTapped(object sender, Xamarin.Forms.ItemTappedEventArgs e)
        {
            ViewModel.LayoutTapCommand.Execute();
        }
    }
}
