/*
 * String-backed enumeration of user presence states. Each pairs an upper-case Key with a
 * lower-case Name, and no parser is defined here.
 */
namespace One
{
    public sealed class UserStatusEnm
    {
        public static readonly UserStatusEnm OFFLINE = new UserStatusEnm("OFFLINE", "offline");
        public static readonly UserStatusEnm ONLINE = new UserStatusEnm("ONLINE", "online");
        public static readonly UserStatusEnm AWAY = new UserStatusEnm("AWAY", "away");
        /// <summary>
        /// Name is the short form "dnd", not a lower-cased Key.
        /// </summary>
        public static readonly UserStatusEnm DO_NOT_DISTURB = new UserStatusEnm("DO_NOT_DISTURB", "dnd");
        public static readonly UserStatusEnm MOBILE = new UserStatusEnm("MOBILE", "mobile");
        public static readonly UserStatusEnm MOBILE_ONLINE = new UserStatusEnm("MOBILE_ONLINE", "mobileonline");
        public static readonly UserStatusEnm INVISIBLE = new UserStatusEnm("INVISIBLE", "invisible");


        public readonly string Key;
        public readonly string Name;

        /// <summary>
        /// The constructor is private, so these seven fields are the only instances.
        /// </summary>
        private UserStatusEnm(string key, string name)
        {
            this.Key = key;
            this.Name = name;
        }
    }
}
