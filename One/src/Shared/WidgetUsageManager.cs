/*
 * Holds a widget list that is never null when read. The getter creates an empty list on first
 * access, and after a null is assigned the next read again creates an empty list.
 */
using System.Collections.Generic;

namespace One.Shared
{
    public class WidgetUsageManager : IWidgetUsageManager
    {
        private List<WidgetDto> _widgetList;

        public List<WidgetDto> WidgetList
        {
            get
            {
                if(_widgetList == null)
                {
                    _widgetList = new List<WidgetDto>();
                }
                return _widgetList;
            }
            set
            {
                if(_widgetList != value)
                {
                    _widgetList = value;
                }
            }
        }
    }
}
