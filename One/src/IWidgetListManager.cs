/*
 * Exposes a settable observable collection of WidgetDto that raises change events.
 */
using System.Collections.ObjectModel;

namespace One
{
    public interface IWidgetListManager
    {
        ObservableCollection<WidgetDto> WidgetList { get; set; }
    }
}
