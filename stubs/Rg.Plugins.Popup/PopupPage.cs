// Stands in for Rg.Plugins.Popup.Pages.PopupPage; the app's WidgetsCarouselPage derives from it
// (XAML root with Title, BackgroundColor, CloseWhenBackgroundIsClicked="False",
// BackgroundClicked="PopupPage_BackgroundClicked", Resources and one content child; the C# part
// calls base.OnAppearing/OnDisappearing).
using System;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms;

namespace Rg.Plugins.Popup.Pages
{
    /// <summary>
    /// A content page shown over the current page; a click beside its content is reported by
    /// BackgroundClicked and closes it when CloseWhenBackgroundIsClicked is set.
    /// </summary>
    public class PopupPage : ContentPage
    {
        public static readonly BindableProperty CloseWhenBackgroundIsClickedProperty =
            BindableProperty.Create(nameof(CloseWhenBackgroundIsClicked), typeof(bool), typeof(PopupPage), true);

        public bool CloseWhenBackgroundIsClicked
        {
            get { return (bool)GetValue(CloseWhenBackgroundIsClickedProperty); }
            set { SetValue(CloseWhenBackgroundIsClickedProperty, value); }
        }

        public event EventHandler BackgroundClicked;

        /// <summary>
        /// Called by the platform when the user taps beside the content.
        /// </summary>
        public async void SendBackgroundClick()
        {
            BackgroundClicked?.Invoke(this, EventArgs.Empty);
            if (CloseWhenBackgroundIsClicked)
            {
                await PopupNavigation.RemovePageAsync(this);
            }
        }
    }
}
