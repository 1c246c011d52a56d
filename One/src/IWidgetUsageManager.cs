/*
 * Holds a settable plain List<WidgetDto>, unlike IWidgetListManager's ObservableCollection.
 */
using System.Collections.Generic;

namespace One
{
    public interface IWidgetUsageManager
    {
        List<WidgetDto> WidgetList { get; set; }
    }
}
