/*
 * The WidgetList getter creates an empty list when the field is null, so reads never return null.
 * Assigning null stores null, and the next read replaces it with a fresh empty list.
 */
using System.Collections.Generic;

namespace One.Shared
{
    public class WidgetUsageManager : IWidgetUsageManager
    {
        #region properties 

        private List<WidgetDto> _widgetList;

        public List<WidgetDto> WidgetList
        {
            get
            {
                if (_widgetList == null)
                {
                    _widgetList = new List<WidgetDto>();
                }
                return _widgetList;
            }
            set
            {
                if (_widgetList != value)
                {
                    _widgetList = value;
                }
            }
        }

        #endregion
    }
}
