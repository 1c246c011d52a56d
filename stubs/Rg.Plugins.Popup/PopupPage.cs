// Stands in for Rg.Plugins.Popup.Pages.PopupPage; the app's WidgetsCarouselPage derives from it
// (XAML root with Title, BackgroundColor, CloseWhenBackgroundIsClicked="False",
// BackgroundClicked="PopupPage_BackgroundClicked", Resources and one content child; the C# part
// calls base.OnAppearing/OnDisappearing).
using System;
using Xamarin.Forms;

namespace Rg.Plugins.Popup.Pages
{
    /// <summary>
    /// A content page shown over the current page. The text phone has no room beside its content,
    /// so BackgroundClicked never comes.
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

#pragma warning disable CS0067 // the app's XAML subscribes to it; nothing here raises it
        public event EventHandler BackgroundClicked;
#pragma warning restore CS0067
    }
}
