/*
 * Groups a bindable collection of widgets that are shown together in one container.
 */
using System.Collections.ObjectModel;

namespace One
{
    public class WidgetContainer
    {
        public ObservableCollection<WidgetDto> WidgetsInContainer { get; set; }
    }
}
