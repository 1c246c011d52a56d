/*
 * Holds one settable WidgetDto, CurrentWidget, which stays null until assigned.
 */
namespace One.Shared
{
    public class CurrentWidgetManager : ICurrentWidgetManager
    {
        public WidgetDto CurrentWidget { get; set; }
    }
}
