using Mitaro3Toolkit;
using Mitaro3Toolkit.Base;
#if __IOS__
using Mitaro3Toolkit.Command;
using Mitaro3Toolkit.Communication;
using Mitaro3Toolkit.Helpers;
using Mitaro3Toolkit.NetService;
using Mitaro3Toolkit.Reg.Page;
using Mitaro3Toolkit.Reg.Provider;
using Mitaro3Toolkit.Reg.Receiver;
using Mitaro3Toolkit.Security;
using Mitaro3Toolkit.ShellService;
using Mitaro3Toolkit.Transfer.PropertyPage;
using One.Dtos;
using One.Events;
#endif
using One.ViewModels;
#if __IOS__
using One.Widgets;
#endif
using System;
using System.Collections.Specialized;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace One.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DashboardPage : BaseContentPage
    {
        double stackLayoutX;
        double stackLayoutY;
        bool _isDeleteNotificationsButtonVisible;

        private void HandleNotifyCollectionChangedEventHandler(object sender, NotifyCollectionChangedEventArgs e)
        {

        }

        private DashboardPageViewModel CurrentPageViewModel
        {
            get
            {
                return this.BindingContext as DashboardPageViewModel;
            }
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // Records this page's route, so navigation code can tell that the dashboard is
            // current.
            NavigationUriManager.Instance.CurrentPageUri = "AppTabbedPage/OneNavigationPage/DashboardPage";
            // Portrait is requested while the page is shown and released again in OnDisappearing.
            MessagingCenter.Send(this, "PreventLandScape");
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            MessagingCenter.Send(this, "AllowLandScape");
        }

        private bool _isFirstWidgetAnimate = true;

        public DashboardPage()
        {
            try
            {
                InitializeComponent();

                NavigationPage.SetHasNavigationBar(this, false);

                // The dashboard's translation when the page is built is the home position that
                // both panels animate back to.
                stackLayoutX = stackLayoutDashboard.TranslationX;
                stackLayoutY = stackLayoutDashboard.TranslationY;

                NavigationPage.SetBackButtonTitle(this, "");

                // After the view model reports "WidgetsLoaded", this stops the spinner and binds
                // the notification header and button to IsNotificationsFound. The UI changes are
                // marshalled to the main thread.
                MessagingCenter.Subscribe<DashboardPageViewModel>(this, "WidgetsLoaded", sender =>
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        activityIndicator.IsRunning = false;
                        _isDeleteNotificationsButtonVisible = CurrentPageViewModel.IsNotificationsFound;
                        buttonBenachrichtigungen.SetBinding(IsVisibleProperty, new Binding("IsNotificationsFound", BindingMode.Default, null, null, null, null));
                        labelBenachrichtigungen.SetBinding(IsVisibleProperty, new Binding("IsNotificationsFound", BindingMode.Default, null, null, null, null));
                        listViewBenachrichtigungen.IsVisible = true;
                    });
                });
                
            }
            catch(Exception e)
            {
                throw e;
            }   
        }

        public void WebOnNavigating(object sender, CookieNavigationEventArgs e)
        {
            // Any URL that contains "/app/chat" anywhere triggers the chat command. The web view
            // navigation itself is left as it is.
            if (e.Url.Contains("/app/chat"))
            {
                CurrentPageViewModel.ChatCommand.Execute();
            }
        }

#if __IOS__
        private void NavigateToNativeWidget(WidgetDto widgetDto)
        {
            Device.BeginInvokeOnMainThread(async () =>
            {
                var receiver = ReceiverManager.Receiver as OneReceiver;
                // If the widget is still among NotYetLoadedWidgets, this waits once for 2000 ms
                // and checks again. If it is still missing after the wait, the error view is shown
                // instead of the widget.
                if (receiver.NotYetLoadedWidgets.Contains(widgetDto))
                {
                    IsLoadingVisible = true;
                    await System.Threading.Tasks.Task.Delay(2000);
                    if (receiver.NotYetLoadedWidgets.Contains(widgetDto))
                    {
                        IsLoadingErrorVisible = true;
                        IsLoadingVisible = false;
                    }
                    else
                    {
                        NativeWidget nativeWidget = pageContentPageView as NativeWidget;
                        nativeWidget.OnSizeAllocatedIOS();
                        IsLoadingVisible = false;
                    }
                }
                else
                {
                    NativeWidget nativeWidget = pageContentPageView as NativeWidget;
                    nativeWidget.OnSizeAllocatedIOS();
                    IsLoadingVisible = false;
                }
            });


        }
#endif

        private void Handle_WidgetTapped(object sender, EventArgs e)
        {
            var frame = sender as Frame;
            var widgetDto = frame.BindingContext as WidgetDto;

            // On iOS, NavigateToNativeWidget runs once before WidgetTapped. It runs again after
            // WidgetTapped when the carousel already shows PositionWidget.
            if (Device.RuntimePlatform == Device.iOS)
            {
#if __IOS__
                NavigateToNativeWidget(widgetDto);
#endif

                Device.BeginInvokeOnMainThread(() =>
                {
                    ((DashboardPageViewModel)BindingContext).WidgetTapped(widgetDto);
#if __IOS__
                    if (carouselViewWidget.Position == ((DashboardPageViewModel)BindingContext).PositionWidget)
                    {
                        NavigateToNativeWidget(widgetDto);
                    }
#endif
                });
            }
            else
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    // Only the InterneNews widget is opened without sliding to the carousel.
                    if (!widgetDto.id.Equals(WidgetIdEnm.InterneNews.Name))
                    {
                        AnimateToWidget();
                    }

                    ((DashboardPageViewModel)BindingContext).WidgetTapped(widgetDto);
                });
            }
        }

        private async void Handle_NotificationTapped(object sender, ItemTappedEventArgs e)
        {
            var notificationDataDto = e.Item as NotificationDataDto;
            await ((DashboardPageViewModel)BindingContext).NotificationTapped(notificationDataDto);
        }

        /// <summary>
        /// This override runs on every size change, for example on rotation or resize.
        /// LoadWidgetsAsync therefore runs each time, and "DashboardCreated" is sent after every
        /// load.
        /// </summary>
        protected override void OnSizeAllocated(double width, double height)
        {
            Device.InvokeOnMainThreadAsync(async () =>
            {
                base.OnSizeAllocated(width, height);

                //Load Widgets
                await CurrentPageViewModel.LoadWidgetsAsync();

                // Only the first sizing hides the widget view, so the dashboard is the starting
                // panel.
                if (_isFirstWidgetAnimate)
                {
                    //Hides the widget view
                    stackLayoutWidget.IsVisible = false;

                    _isFirstWidgetAnimate = false;
                }

                MessagingCenter.Send(this, "DashboardCreated");
            });
        }

        private void Handle_IconViewTapped(object sender, EventArgs e)
        {
            if (stackLayoutDashboard.IsVisible)
            {
                AnimateToWidget();
            }
            else
            {
                AnimateToDashboard();
            }

        }

        /// <summary>
        /// Runs the slide from the dashboard to the widget carousel. The toggle icon stays disabled
        /// until the queued animation finishes, so a second tap cannot start a competing animation
        /// on the same layouts.
        /// </summary>
        private void AnimateToWidget()
        {
            //Inkativ bis fertig animiert worden ist
            toggleIconView.IsEnabled = false;

            labelBenachrichtigungen.IsVisible = false;
            buttonBenachrichtigungen.IsVisible = false;
            listViewBenachrichtigungen.IsVisible = false;

            Device.BeginInvokeOnMainThread(async () =>
            {
                // Order matters: the dashboard shrinks and slides left by its own width, the
                // widget view then slides to the stored home position, and only then is the
                // dashboard faded and parked at App.ScreenWidth. That way the next
                // AnimateToDashboard slides it in from the right.
                await stackLayoutDashboard.ScaleTo(.8, 100);
                await stackLayoutDashboard.TranslateTo(stackLayoutX - stackLayoutDashboard.Width, stackLayoutY, 100);
                stackLayoutWidget.IsVisible = true;

                await stackLayoutWidget.FadeTo(1, 0);
                await stackLayoutWidget.TranslateTo(stackLayoutX, stackLayoutY, 100);
                await stackLayoutWidget.ScaleTo(1, 100);

                await stackLayoutDashboard.FadeTo(0, 250);
                await stackLayoutDashboard.TranslateTo(App.ScreenWidth, stackLayoutY, 0);
                await toggleIconView.FadeTo(0, 100);

                stackLayoutDashboard.IsVisible = false;
                toggleIconView.Source = "ic_dashboardtoggle.png";

                await toggleIconView.FadeTo(.7, 100);

                toggleIconView.IsEnabled = true;

                // Pins the carousel to its current measured height, so later layout passes keep
                // that height.
                var height = stackLayoutWidget.Height;
                stackLayoutWidget.HeightRequest = height;
            });

            //Prepare Back Animation for Notifications
            labelBenachrichtigungen.IsVisible = true;
            buttonBenachrichtigungen.SetBinding(IsVisibleProperty, new Binding("IsNotificationsFound", BindingMode.Default, null, null, null, null));
            listViewBenachrichtigungen.IsVisible = true;
        }

        private void AnimateToDashboard()
        {
            //Inkativ bis fertig animiert worden ist
            toggleIconView.IsEnabled = false;

            Device.BeginInvokeOnMainThread(async () =>
            {
                await stackLayoutWidget.ScaleTo(.8, 100);
                await stackLayoutWidget.TranslateTo(stackLayoutX - stackLayoutWidget.Width, stackLayoutY, 100);
                stackLayoutWidget.IsVisible = false;
                stackLayoutDashboard.IsVisible = true;

                await stackLayoutDashboard.FadeTo(1, 100);
                await stackLayoutDashboard.TranslateTo(stackLayoutX, stackLayoutY, 100);
                await stackLayoutDashboard.ScaleTo(1, 100);

                await stackLayoutWidget.FadeTo(0, 250);
                await stackLayoutWidget.TranslateTo(App.ScreenWidth, stackLayoutY, 0);
                await toggleIconView.FadeTo(0, 100);

                toggleIconView.Source = "ic_carouselview.png";

                await toggleIconView.FadeTo(.7, 100);

                toggleIconView.IsEnabled = true;
            });
        }

        /// <summary>
        /// The MenuItem's CommandParameter must be a NotificationDataDto; the casts throw
        /// otherwise.
        /// </summary>
        void Handle_ContextAction_Clicked(object sender, System.EventArgs e)
        {
            ((DashboardPageViewModel)BindingContext).OnDeleteNotificationClicked((NotificationDataDto)((MenuItem)sender).CommandParameter);
        }
    }
}
