/*
 * Two get/set preference pairs: a LoginFrequencyEnm login preference and a boolean widget
 * short-name flag.
 */
namespace One
{
    public interface ISetting
    {
        LoginFrequencyEnm GetLoginPreference();
        void SetLoginPreference(LoginFrequencyEnm value);

        bool GetWidgetShortNamePreference();
        void SetWidgetShortNamePreference(bool isWidgetShortNameSelected);
    }
}
