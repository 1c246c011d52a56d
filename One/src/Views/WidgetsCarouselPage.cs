/*
 * Shows a widget carousel as a centered popup, asks for landscape to be blocked while it is on
 * screen, and closes on a back message, a background click or a tap. Closing clears the current
 * widget and drops the back subscription. The template selector gives every carousel item the same
 * web-view widget page.
 */
using System;
using Mitaro3Toolkit;
using One.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace One.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class WidgetsCarouselPage : Rg.Plugins.Popup.Pages.PopupPage, IPageNavigationAware
    {
        public WidgetsCarouselPage()
        {
            InitializeComponent();
            // Centers a 373 by 497 area; on a 413-wide screen margin_x = (413 - 373) / 2 = 20.
            var margin_x = (App.ScreenWidth - 373) / 2;
            var margin_y = (App.ScreenHeight - 497) / 2;
            // Narrow screens would give small or negative margins, for example width 360 gives -6,
            // so both are raised to 20.
            if (margin_x < 20)
                margin_x = 20;
            if (margin_y < 20)
                margin_y = 20;
            widgetStackLayout.Margin = new Thickness(margin_x, margin_y, margin_x, margin_y);

            NavigationPage.SetBackButtonTitle(this, "");
            // Closes this popup when the "OnBackPressed" message is sent; the subscription is made
            // here and removed when the popup is closed.
            MessagingCenter.Subscribe<object>(this, "OnBackPressed", (sender) =>
            {
                CloseWidget();
            });

            ((WidgetsCarouselPageViewModel)BindingContext).SetPosition();
        }

        public void OnAppearing()
        {
            base.OnAppearing();
            // Matched by the AllowLandScape message in OnDisappearing.
            MessagingCenter.Send<WidgetsCarouselPage>(this, "PreventLandScape");
        }

        /// <summary>
        /// Called when [disappearing].
        /// </summary>
        public void OnDisappearing()
        {
            base.OnDisappearing();
            MessagingCenter.Send<WidgetsCarouselPage>(this, "AllowLandScape");
        }

        public void CloseWidget()
        {
            CurrentWidgetManager.Instance.CurrentWidget = null;
            // Without this, later back messages would still reach this closed page.
            MessagingCenter.Unsubscribe<object>(this, "OnBackPressed");
            Xamarin.Forms.Device.BeginInvokeOnMainThread(async () => {
            await Rg.Plugins.Popup.Services.PopupNavigation.RemovePageAsync(this, true);
            });
        }

        private void PopupPage_BackgroundClicked(object sender, EventArgs e)
        {
            CloseWidget();
        }

        //TapGestureRecognizer_Tapped
        private void TapGestureRecognizer_Tapped(object sender, EventArgs e)
        {
            CloseWidget();
        }
    }

    public class WidgetsCarouselTemplateSelector : DataTemplateSelector
    {
        private readonly DataTemplate defaultTemplate;

        public WidgetsCarouselTemplateSelector()
        {
            // One template is shared, but each use builds a new WidgetWebViewPage.
            defaultTemplate = new DataTemplate(() => {
                WidgetWebViewPage Page = new WidgetWebViewPage();
                return Page;
            });
        }
        protected override DataTemplate OnSelectTemplate(object item, BindableObject container)
        {
            // The item is ignored, so every item gets the same template.
            return defaultTemplate;
        }
    }
}
