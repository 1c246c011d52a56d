/*
 * Holds the widget list as an ObservableCollection, which stays null until something assigns it.
 */
using Mitaro3Toolkit;
using System.Collections.ObjectModel;

namespace One.Shared
{
    
    public class WidgetListManager : IWidgetListManager
    {
        public WidgetListManager()
        {
        }

        public ObservableCollection<WidgetDto> WidgetList { get; set; }

    }

}
