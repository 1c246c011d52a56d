using Xamarin.Forms;

namespace One
{
    /// <summary>
    /// The badge text of a tab, attached to the tab's page; the tab bar shows it beside the title.
    /// </summary>
    public static class TabBadge
    {
        public static readonly BindableProperty BadgeTextProperty = BindableProperty.CreateAttached("BadgeText", typeof(string), typeof(TabBadge), default(string));

        public static string GetBadgeText(BindableObject view)
        {
            return (string)view.GetValue(BadgeTextProperty);
        }

        public static void SetBadgeText(BindableObject view, string value)
        {
            view.SetValue(BadgeTextProperty, value);
        }
    }
}
