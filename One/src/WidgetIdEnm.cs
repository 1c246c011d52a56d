/*
 * String-backed enumeration of two widget identifiers. Each pairs a short Key with a dotted Name,
 * and FromString resolves an instance from its Name.
 */
namespace One
{
    public sealed class WidgetIdEnm
    {
        public static readonly WidgetIdEnm InterneNews = new WidgetIdEnm("InterneNews", "cydelix.intranetnews");
        public static readonly WidgetIdEnm Aufgaben = new WidgetIdEnm("Aufgaben", "cydelix.widget.tasks");


        public readonly string Key;
        public readonly string Name;

        private WidgetIdEnm(string key, string name)
        {
            this.Key = key;
            this.Name = name;
        }

        /// <summary>
        /// Exact match on Name. For example, "cydelix.widget.tasks" returns Aufgaben, while the Key
        /// "Aufgaben" or null return null.
        /// </summary>
        public static WidgetIdEnm FromString(string value)
        {
            if (value == InterneNews.Name)
            {
                return InterneNews;
            }
            else if (value == Aufgaben.Name)
            {
                return Aufgaben;
            }
            return null;
        }
    }
}
