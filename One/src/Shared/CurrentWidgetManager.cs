/*
 * Holds the current WidgetDto as one settable property with no logic.
 */
using Mitaro3Toolkit;

namespace One.Shared
{
    public class CurrentWidgetManager : ICurrentWidgetManager
    {
        public CurrentWidgetManager()
        {
        }

        public WidgetDto CurrentWidget { get; set; }
    }
}
