using Mitaro3Toolkit.Base;
using Xamarin.Forms;

namespace One.Views
{
    public partial class DashboardPage : BaseContentPage
    {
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
		        return widgetPage;
	        });
        }

    }
}
