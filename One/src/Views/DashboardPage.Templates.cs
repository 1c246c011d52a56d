using Mitaro3Toolkit.Base;
using Xamarin.Forms;

namespace One.Views
{
    public partial class DashboardPage : BaseContentPage
    {
        /// <summary>
        /// The other half of the tile loader in DashboardPage.Tile.xaml.cs: the page whose handler
        /// and resources each tile uses.
        /// </summary>
        private sealed partial class WidgetContainerTemplate
        {
            internal sealed partial class TileTemplate
            {
                internal DashboardPage root;
            }
        }

        /// <summary>
        /// One carousel page per WidgetContainer: its WidgetsInContainer in 3 columns, each one the
        /// tile of DashboardPage.Tile.xaml.cs. The view model puts at most 9 widgets in a container
        /// and sizes CarouselViewHeight for their rows, so the grid does not scroll.
        /// </summary>
        private DataTemplate CreateWidgetContainerTemplate()
        {
            return new DataTemplate(() =>
            {
                var widgetsInContainer = new CollectionView
                {
                    ItemsLayout = new GridItemsLayout(3, ItemsLayoutOrientation.Vertical),
                    ItemTemplate = new DataTemplate(new WidgetContainerTemplate.TileTemplate { root = this }.LoadDataTemplate),
                    VerticalScrollBarVisibility = ScrollBarVisibility.Never
                };
                widgetsInContainer.SetBinding(ItemsView.ItemsSourceProperty, "WidgetsInContainer");
                return widgetsInContainer;
            });
        }

        // web view widget template, its height follows the page's view model
        private DataTemplate CreateWidgetWebViewTemplate()
        {
            return new DataTemplate(() =>
            {
                var widgetPage = new WidgetWebViewPage();
                // The source is the page itself, so the height follows whatever view model the
                // page is bound to.
                widgetPage.SetBinding(VisualElement.HeightRequestProperty,
                    new Binding("BindingContext.WebViewHeight", source: this));
                // A link to the chats in a widget opens the Chats page.
                widgetPage.FindByName<WidgetWebView>("widgetWebView").CustomNavigating += WebOnNavigating;
                return widgetPage;
            });
        }
    }
}
