/*
 * Builds the dashboard's widget list in code: a three-column flow list bound to the page's
 * WidgetsInContainer, with each cell created through LoadWidgetTemplate.
 */
using Prism.Navigation;
using Mitaro3Toolkit;
using Mitaro3Toolkit.Base;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace One.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DashboardPage : BaseContentPage
    {
        public DashboardPage(INavigationService navigationService) : base(navigationService)
        {
            InitializeComponent();
        }

        /// <summary>
        /// Each call returns a new list view.
        /// </summary>
        private object LoadWidgetsListTemplate()
        {
            var widgetsList = new FlowListView();
            // The nullable cast matches the property's value type.
            widgetsList.SetValue(FlowListView.FlowColumnCountProperty, (int?)3);
            widgetsList.SetBinding(FlowListView.FlowItemsSourceProperty, new Binding("WidgetsInContainer"));
            // Lets each row size to its tallest widget.
            widgetsList.SetValue(ListView.HasUnevenRowsProperty, true);
            widgetsList.SetValue(FlowListView.IsNativeBouncyEffectEnabledProperty, false);
            // The factory runs once for each cell created.
            widgetsList.SetValue(FlowListView.FlowColumnTemplateProperty, new DataTemplate(LoadWidgetTemplate));
            return widgetsList;
        }
    }
}
