/*
 * String-backed enumeration of four message states. Each pairs an upper-case Key with a lower-case
 * Name. No parser is defined here, so callers compare Key or Name strings, or compare the
 * instances themselves.
 */
namespace One
{
    public sealed class MessageStatusEnm
    {
        public static readonly MessageStatusEnm OPENED = new MessageStatusEnm("OPENED", "opened");
        public static readonly MessageStatusEnm SENT = new MessageStatusEnm("SENT", "sent");
        public static readonly MessageStatusEnm RECEIVED = new MessageStatusEnm("RECEIVED", "received");
        public static readonly MessageStatusEnm PROGRESS = new MessageStatusEnm("PROGRESS", "progress");


        public readonly string Key;
        public readonly string Name;

        /// <summary>
        /// The constructor is private, so these four fields are the only instances.
        /// </summary>
        private MessageStatusEnm(string key, string name)
        {
            this.Key = key;
            this.Name = name;
        }
    }
}
