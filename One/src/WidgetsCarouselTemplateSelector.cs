/*
 * Supplies the carousel with one shared WidgetWebViewPage template for every item and binds the
 * page's CurrentWidget property.
 */
using One.Views;
using Xamarin.Forms;

namespace One
{
    public class WidgetsCarouselTemplateSelector : DataTemplateSelector
    {
        private readonly DataTemplate widgetPageDataTemplate;
        public WidgetsCarouselTemplateSelector()
        {
            widgetPageDataTemplate = new DataTemplate(typeof(WidgetWebViewPage));
            // Binds CurrentWidgetProperty to the CurrentWidget path of the page's binding context.
            widgetPageDataTemplate.SetBinding(WidgetWebViewPage.CurrentWidgetProperty, "CurrentWidget");
        }

        protected override DataTemplate OnSelectTemplate(object item, BindableObject container)
        {
            // Writes the current item onto the shared template before returning it; the same
            // template instance serves every item.
            this.widgetPageDataTemplate.SetValue(WidgetWebViewPage.CurrentWidgetProperty, item);
            return widgetPageDataTemplate;
        }
    }
}
