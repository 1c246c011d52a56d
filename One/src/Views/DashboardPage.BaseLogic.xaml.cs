/*
 * Runs the dashboard page: each time it appears it gives the carousel a template of three-column
 * flow lists, groups the widgets into containers and pins a profile cell to the top of the
 * dashboard stack. Tapping a widget shows a snackbar, registers a callback that may scroll the
 * carousel, and then navigates either to the web view for the internal-news widget or to the list
 * page with a matching Page query. RefreshCommand reloads notifications and carousel data through
 * BaseLogic. The tap handler, the registered callback and AnimateToWidget all take the same
 * semaphore, so only one of their guarded sections runs at a time.
 */
using Mitaro3Toolkit;
using Mitaro3Toolkit.Base;
using One.Models.Dtos;
using One.Services;
using Prism;
using Prism.Navigation;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Essentials;

namespace One.Views
{
    public partial class DashboardPage : BaseContentPage
    {
        /// <summary>
        /// Page handed to every ShowSnackbar call.
        /// </summary>
        private Page _currentPage;
        /// <summary>
        /// Built on the first SetWidgetsInXaml call and reused afterwards, so each appearance moves
        /// the same cell rather than creating a new one.
        /// </summary>
        private ViewCell _profile;

        /// <summary>
        /// Static with one slot, so the lock is shared by every DashboardPage instance, not just
        /// this one.
        /// </summary>
        private static SemaphoreSlim semaphoreSlim = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Daten für Seite werden von der globalen Instanz geholt um die Dashboard-Page zu erzeugen!
        /// </summary>
        public DashboardPage()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Clears the selection after reading it, so the row does not stay highlighted and the same
        /// widget can be tapped again.
        /// </summary>
        async void OnItemTapped(object sender, ItemTappedEventArgs e)
        {
            await semaphoreSlim.WaitAsync();
            try
            {

            var widgetDto = (WidgetDto)((ListView)sender).SelectedItem;
            ((ListView)sender).SelectedItem = null;

            BaseLogic.Instance.ShowSnackbar(_currentPage, widgetDto.id, true);

            // This callback takes the semaphore itself when BaseLogic invokes it.
            // BeginInvokeOnMainThread only queues AnimateToWidget, so the release below runs first
            // and AnimateToWidget, which waits on the same semaphore, can then enter.
            BaseLogic.Instance.SetUpdateWidgetsInContainerAction(async () =>
            {
                await semaphoreSlim.WaitAsync();

                // The internal-news widget opens the web view instead, so the carousel is not
                // moved for it.
                if (!widgetDto.id.Equals(WidgetIdEnm.InterneNews.Name))
                {
                    try
                    {
                        Device.BeginInvokeOnMainThread(() => AnimateToWidget());
                    }
                    catch (Exception) { }
                }

                semaphoreSlim.Release();
            });

            if (widgetDto.id.Equals(WidgetIdEnm.InterneNews.Name))
            {
                var logic = BaseLogic.Instance;

                // Both calls must report success before navigating. Even then, navigation happens
                // only when the web content is non-empty; otherwise a "data not found" toast is
                // shown.
                var webViewHeight = await logic.SetWebVieviewHeight(WebViewDto.WebViewHeightTypes.OnTapWidgetList);
                var isActualVersion = await logic.SetWebContent(WebViewDto.WebViewHeightTypes.OnTapWidgetList);

                if (webViewHeight && isActualVersion)
                {
                    if (logic.GetWebviewDto().WebContent != null && !string.IsNullOrEmpty(logic.GetWebviewDto().WebContent))
                    {
                        await Navigation.NavigateAsync("WebView");
                    }
                    else
                    {
                        ToastLogic.Instance.ShowMessageLong(AppResources.CommonDataNotFound);
                    }
                }
            }
            else if (widgetDto.id.Equals(WidgetIdEnm.Events.Name))
            {
                // Each remaining widget id maps to the list page with its own Page query, e.g.
                // Events gives "{ListPage}?Page=Event". An id matching no branch only gets the
                // snackbar and the registered callback.
                await BaseLogic.Instance.RemoveAllAndAddToBackStackAsync($"{NavigationPages.ListPage}?Page=Event");
            }
            else if (widgetDto.id.Equals(WidgetIdEnm.ContactPerson.Name))
            {
                await BaseLogic.Instance.RemoveAllAndAddToBackStackAsync($"{NavigationPages.ListPage}?Page=ContactPerson");
            }
            else if (widgetDto.id.Equals(WidgetIdEnm.Noticeboard.Name))
            {
                await BaseLogic.Instance.RemoveAllAndAddToBackStackAsync($"{NavigationPages.ListPage}?Page=NoticeBoard");
            }
            else if (widgetDto.id.Equals(WidgetIdEnm.Distribution.Name))
            {
                await BaseLogic.Instance.RemoveAllAndAddToBackStackAsync($"{NavigationPages.ListPage}?Page=Distribution");
            }
            else if (widgetDto.id.Equals(WidgetIdEnm.Images.Name))
            {
                await BaseLogic.Instance.RemoveAllAndAddToBackStackAsync($"{NavigationPages.ListPage}?Page=Images");
            }
            else if (widgetDto.id.Equals(WidgetIdEnm.Surveys.Name))
            {
                await BaseLogic.Instance.RemoveAllAndAddToBackStackAsync($"{NavigationPages.ListPage}?Page=Surveys");
            }
            else if (widgetDto.id.Equals(WidgetIdEnm.Jobs.Name))
            {
                await BaseLogic.Instance.RemoveAllAndAddToBackStackAsync($"{NavigationPages.ListPage}?Page=Jobs");
            }
            else if (widgetDto.id.Equals(WidgetIdEnm.Benefits.Name))
            {
                await BaseLogic.Instance.RemoveAllAndAddToBackStackAsync($"{NavigationPages.ListPage}?Page=Benefits");
            }
            else if (widgetDto.id.Equals(WidgetIdEnm.Idea.Name))
            {
                await BaseLogic.Instance.RemoveAllAndAddToBackStackAsync($"{NavigationPages.ListPage}?Page=Idea");
            }
            else if (widgetDto.id.Equals(WidgetIdEnm.Webshop.Name))
            {
                await BaseLogic.Instance.RemoveAllAndAddToBackStackAsync($"{NavigationPages.ListPage}?Page=Webshop");
            }

            }
            finally
            {
                // This release is reached whether or not an awaited call above throws.
                semaphoreSlim.Release();
            }
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            // Reassigned on every appearance. Each carousel item gets a three-column FlowListView
            // bound to WidgetsInContainer, with its columns built by CreateWidgetColumnView.
            carouselViewWidget.ItemTemplate = new DataTemplate(() =>
            {
                var flowListView = new FlowListView
                {
                    FlowColumnCount = 3,
                    HasUnevenRows = true,
                    IsNativeBouncyEffectEnabled = false
                };
                flowListView.SetBinding(FlowListView.FlowItemsSourceProperty, new Binding("WidgetsInContainer"));
                flowListView.FlowColumnTemplate = new DataTemplate(CreateWidgetColumnView);
                return flowListView;
            });

            // Must run before SetWidgetsInXaml: it empties the notification list, and its binding
            // context for stackLayoutWidget is replaced right after by the grouped containers.
            SetInitWidgetsInXaml();

            SetWidgetsInXaml();
        }

        private void SetInitWidgetsInXaml()
        {
            stackLayoutWidget.BindingContext = BaseLogic.Instance.GetWidget();
            listViewBenachrichtigungen.ItemsSource = new List<NotificationDto>();
            labelBenachrichtigungen.BindingContext = null;
        }

        /// <summary>
        /// Order is unread count, notifications for the cached profile, carousel setup, then
        /// carousel list. AnimateToWidget is started without awaiting it, and only when the
        /// dashboard will not scroll up.
        /// </summary>
        public async Task RefreshCommand()
        {
            BaseLogic.Instance.ShowSnackbar(_currentPage, AppResources.CommonBtnUpdate);

            await BaseLogic.Instance.UpdateUnreadNotificationCount();
            await BaseLogic.Instance.UpdateNotificationsInListView(BaseLogic.Instance.GetPersonProfileFromCache(), listViewBenachrichtigungen);

            await BaseLogic.Instance.SetCarouselWidget(carouselViewWidget);
            await BaseLogic.Instance.UpdateCarouselWidgetList();

            if (!dashboardPage.DashboardWillScrollUp)
                AnimateToWidget();
        }

        private async Task AnimateToWidget()
        {
            await semaphoreSlim.WaitAsync();

            // A result of -1 means no internal-news widget was found, and the position is left
            // alone. Example: widgets [A, InterneNews, B] give index 1; since 1 < 3 - 1, the
            // position becomes 2. If the news widget is last, nothing moves.
            var widget = BaseLogic.Instance.GetWidget().Where(w => w.id.Equals(WidgetIdEnm.InterneNews.Name)).FirstOrDefault();
            var index = BaseLogic.Instance.GetWidget().IndexOf(widget);

            if (index != -1)
            {
                //SCROLL TO MIDDLE ELEMENT OF CAROUSEL VIEW
                if(index < BaseLogic.Instance.GetWidget().Count - 1)
                {
                    int nextIndex = index + 1;
                    try
                    {
                        // Position is set on the main thread because this method can be reached
                        // from the callback registered in OnItemTapped.
                        Device.BeginInvokeOnMainThread(() => { carouselViewWidget.Position = nextIndex; });
                    }
                    catch (Exception) { }
                }
            }

            semaphoreSlim.Release();
        }

        private void SetWidgetsInXaml()
        {
            // A container is closed as soon as it holds one widget, so each inner list holds a
            // single widget; five widgets give five containers.
            List<List<WidgetDto>> widgetsInContainer = new List<List<WidgetDto>>();

            List<WidgetDto> subWidgetInContainer = new List<WidgetDto>();
            foreach (var widgetDto in BaseLogic.Instance.GetWidget())
            {
                subWidgetInContainer.Add(widgetDto);

                if (subWidgetInContainer.Count == 1)
                {
                    widgetsInContainer.Add(subWidgetInContainer);
                    subWidgetInContainer = new List<WidgetDto>();
                }
            }

            if (subWidgetInContainer.Count > 0)
                widgetsInContainer.Add(subWidgetInContainer);

            // The wrapper's WidgetsInContainer holds the groups built above.
            stackLayoutWidget.BindingContext = new WidgetDto { WidgetsInContainer = widgetsInContainer };

            if(_profile == null)
            {
                // If no profile widget exists, the cell is bound to null. The style is looked up
                // by key in the application resources.
                var profileWidgetDto = BaseLogic.Instance.GetWidget().Where(w => w.id.Equals(WidgetIdEnm.Profile.Name)).FirstOrDefault();
                _profile = new ViewCell() { Style = (Style)Application.Current.Resources["ProfileTopListItemViewCellStyle"], BindingContext = profileWidgetDto };
            }
            // Removing before inserting keeps exactly one copy of the cell at index 0 across
            // repeated appearances.
            stackLayoutDashboard.Children.Remove(_profile);
            stackLayoutDashboard.Children.Insert(0, _profile);
        }

        protected override bool OnBackButtonPressed()
        {
            // Asks the current process to close its main window, and Close then frees the Process
            // object. Returning true tells Xamarin.Forms the back press was handled, so no page is
            // popped.
            System.Diagnostics.Process.GetCurrentProcess().CloseMainWindow();
            System.Diagnostics.Process.GetCurrentProcess().Close();

            return true;
        }
    }
}
