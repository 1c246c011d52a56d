/*
 * Exposes one settable WidgetDto that callers can share.
 */
namespace One
{
    public interface ICurrentWidgetManager
    {
        WidgetDto CurrentWidget { get; set; }
    }
}
