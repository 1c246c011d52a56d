/*
 * String-backed enumeration of notification categories. Each pairs a capitalised Key with a
 * lower-case Name. FromString resolves an instance from its Name.
 */
namespace One
{
    public sealed class NotificationCategoryEnm
    {
        public static readonly NotificationCategoryEnm Chat = new NotificationCategoryEnm("Chat", "chat");
        public static readonly NotificationCategoryEnm Task = new NotificationCategoryEnm("Task", "task");
        public static readonly NotificationCategoryEnm News = new NotificationCategoryEnm("News", "news");
        public static readonly NotificationCategoryEnm Widget = new NotificationCategoryEnm("Widget", "widget");


        public readonly string Key;
        public readonly string Name;


        /// <summary>
        /// The constructor is private, so Chat, Task, News and Widget are the only instances.
        /// </summary>
        private NotificationCategoryEnm(string key, string name)
        {
            this.Key = key;
            this.Name = name;
        }

        /// <summary>
        /// Exact, case-sensitive match on Name. For example, "task" returns Task, while "Task",
        /// null or any other value returns null.
        /// </summary>
        public static NotificationCategoryEnm FromString(string value)
        {
            if (value == Chat.Name)
            {
                return Chat;
            }
            else if (value == Task.Name)
            {
                return Task;
            }
            else if (value == News.Name)
            {
                return News;
            }
            else if (value == Widget.Name)
            {
                return Widget;
            }
            return null;
        }
    }
}
