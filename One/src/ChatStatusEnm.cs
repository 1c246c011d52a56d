/*
 * String-backed enumeration of two chat states, each pairing an upper-case Key with a lower-case
 * Name.
 */
namespace One
{
    public sealed class ChatStatusEnm
    {
        public static readonly ChatStatusEnm ARCHIVE = new ChatStatusEnm("ARCHIVE", "archive");
        public static readonly ChatStatusEnm REMOVED = new ChatStatusEnm("REMOVED", "removed");


        public readonly string Key;
        public readonly string Name;

        /// <summary>
        /// The constructor is private, so ARCHIVE and REMOVED are the only instances.
        /// </summary>
        private ChatStatusEnm(string key, string name)
        {
            this.Key = key;
            this.Name = name;
        }
    }
}
