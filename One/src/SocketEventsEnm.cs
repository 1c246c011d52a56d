/*
 * String-backed enumeration of 33 socket event identifiers. Key is always the field name, and Name
 * is the event string, mostly dot-separated. FromString turns an incoming Name into its instance,
 * but it recognises only 23 of the 33 Names. The rest return null, just like unknown text.
 */
namespace One
{
    public sealed class SocketEventsEnm
    {
        /// <summary>
        /// Names are all distinct. FromString compares whole strings, so "chat.message.out" never
        /// matches "chat.message.out.list".
        /// </summary>
        public static readonly SocketEventsEnm MESSAGE_IN = new SocketEventsEnm("MESSAGE_IN", "chat.message.in");
        public static readonly SocketEventsEnm MESSAGE_OUT = new SocketEventsEnm("MESSAGE_OUT", "chat.message.out");
        /// <summary>
        /// FromString has no branch for this Name, so "chat.message.out.list" resolves to null.
        /// </summary>
        public static readonly SocketEventsEnm MESSAGE_OUT_LIST = new SocketEventsEnm("MESSAGE_OUT_LIST", "chat.message.out.list");
        public static readonly SocketEventsEnm MESSAGE_READ = new SocketEventsEnm("MESSAGE_READ", "chat.messages.read");
        public static readonly SocketEventsEnm GET_USERS = new SocketEventsEnm("GET_USERS", "chat.users.get");
        public static readonly SocketEventsEnm GET_MITARBEITER = new SocketEventsEnm("GET_MITARBEITER", "chat.mitarbeiter.get");
        public static readonly SocketEventsEnm CHAT_USERS_ADD = new SocketEventsEnm("CHAT_USERS_ADD", "chat.users.add");
        public static readonly SocketEventsEnm CHAT_USERS_DEL = new SocketEventsEnm("CHAT_USERS_DEL", "chat.users.del");
        public static readonly SocketEventsEnm CHAT_USERS_UPDATE = new SocketEventsEnm("CHAT_USERS_UPDATE", "chat.users.update");
        public static readonly SocketEventsEnm CHAT_UPDATE = new SocketEventsEnm("CHAT_UPDATE", "chat.update");
        public static readonly SocketEventsEnm CHAT_MESSAGES_UPDATE = new SocketEventsEnm("CHAT_MESSAGES_UPDATE", "chat.messages.update");
        public static readonly SocketEventsEnm GET_CHAT = new SocketEventsEnm("GET_CHAT", "chat.get");
        public static readonly SocketEventsEnm GET_CHATS = new SocketEventsEnm("GET_CHATS", "chat.chats.get");
        public static readonly SocketEventsEnm CHAT_CREATE = new SocketEventsEnm("CHAT_CREATE", "chat.chats.create");
        public static readonly SocketEventsEnm CHAT_CREATE_OBSERVES = new SocketEventsEnm("CHAT_CREATE_OBSERVES", "chat.chats.create.observes");
        public static readonly SocketEventsEnm DEL_CHAT = new SocketEventsEnm("DEL_CHAT", "chat.chats.edit.del");
        public static readonly SocketEventsEnm ARCHIV_CHAT = new SocketEventsEnm("ARCHIV_CHAT", "chat.chats.edit.archive");
        public static readonly SocketEventsEnm GET_CHAT_MESSAGES = new SocketEventsEnm("GET_CHAT_MESSAGES", "chat.messages.get");
        public static readonly SocketEventsEnm CHAT_MESSAGES_DEL = new SocketEventsEnm("CHAT_MESSAGES_DEL", "chat.messages.del");
        /// <summary>
        /// The only member whose Name equals its Key.
        /// </summary>
        public static readonly SocketEventsEnm WEBSOCKET_OPENED = new SocketEventsEnm("WEBSOCKET_OPENED", "WEBSOCKET_OPENED");
        /// <summary>
        /// FromString does not recognise this Name or any of the Names from GET_CHATS_PERIOD onward
        /// except those it lists explicitly.
        /// </summary>
        public static readonly SocketEventsEnm USERSTATUS_CHANGED = new SocketEventsEnm("USERSTATUS_CHANGED", "statechanged");
        /// <summary>
        /// The ".period" and ".del" variants extend the base GET names and are distinct values, not
        /// aliases.
        /// </summary>
        public static readonly SocketEventsEnm GET_CHATS_PERIOD = new SocketEventsEnm("GET_CHATS_PERIOD", "chat.chats.get.period");
        public static readonly SocketEventsEnm GET_CHAT_MESSAGES_PERIOD = new SocketEventsEnm("GET_CHAT_MESSAGES_PERIOD", "chat.messages.get.period");
        public static readonly SocketEventsEnm USER_HAS_UEBERGABEBUCH = new SocketEventsEnm("USER_HAS_UEBERGABEBUCH", "chat.user.has.uebergabebuch");
        public static readonly SocketEventsEnm INVITE_USERS = new SocketEventsEnm("INVITE_USERS", "chat.users.invite");
        public static readonly SocketEventsEnm GET_CLIENTS = new SocketEventsEnm("GET_CLIENTS", "chat.klients.get");
        public static readonly SocketEventsEnm GET_CLIENT = new SocketEventsEnm("GET_CLIENT", "chat.klient.get");
        public static readonly SocketEventsEnm GET_TOURS = new SocketEventsEnm("GET_TOURS", "chat.tourenansicht.get");
        public static readonly SocketEventsEnm GET_CHATS_DELETED = new SocketEventsEnm("GET_CHATS_DELETED", "chat.chats.get.del");
        /// <summary>
        /// The last four Names are single lower-case words without dots, and none of them is
        /// matched by FromString.
        /// </summary>
        public static readonly SocketEventsEnm NOTIFICATION = new SocketEventsEnm("NOTIFICATION", "notification");
        public static readonly SocketEventsEnm ORGANISATION_CHANGED = new SocketEventsEnm("ORGANISATION_CHANGED", "organisationchanged");
        public static readonly SocketEventsEnm REMOVE_ORGANISATION_USER = new SocketEventsEnm("REMOVE_ORGANISATION_USER", "removeorganisationuser");
        public static readonly SocketEventsEnm ADD_ORGANISATION_USER = new SocketEventsEnm("ADD_ORGANISATION_USER", "addorganisationuser");


        public readonly string Key;
        public readonly string Name;


        /// <summary>
        /// The constructor is private, so the 33 static fields are the only instances, and ==
        /// compares them by reference.
        /// </summary>
        private SocketEventsEnm(string key, string name)
        {
            this.Key = key;
            this.Name = name;
        }

        /// <summary>
        /// Exact, case-sensitive comparison of value with each listed Name in turn, returning the
        /// first hit. For example, "chat.messages.read" returns MESSAGE_READ. "notification"
        /// returns null, although NOTIFICATION has that Name, because it has no branch. A new
        /// member can only be parsed once a branch for it is added here.
        /// </summary>
        public static SocketEventsEnm FromString(string value)
        {
            if (value == MESSAGE_IN.Name)
            {
                return MESSAGE_IN;
            }
            else if (value == MESSAGE_OUT.Name)
            {
                return MESSAGE_OUT;
            }
            else if (value == MESSAGE_READ.Name)
            {
                return MESSAGE_READ;
            }
            else if (value == GET_USERS.Name)
            {
                return GET_USERS;
            }
            else if (value == GET_MITARBEITER.Name)
            {
                return GET_MITARBEITER;
            }
            else if (value == CHAT_USERS_ADD.Name)
            {
                return CHAT_USERS_ADD;
            }
            else if (value == CHAT_USERS_DEL.Name)
            {
                return CHAT_USERS_DEL;
            }
            else if (value == CHAT_USERS_UPDATE.Name)
            {
                return CHAT_USERS_UPDATE;
            }
            else if (value == CHAT_UPDATE.Name)
            {
                return CHAT_UPDATE;
            }
            else if (value == CHAT_MESSAGES_UPDATE.Name)
            {
                return CHAT_MESSAGES_UPDATE;
            }
            else if (value == GET_CHAT.Name)
            {
                return GET_CHAT;
            }
            else if (value == GET_CHATS.Name)
            {
                return GET_CHATS;
            }
            else if (value == CHAT_CREATE.Name)
            {
                return CHAT_CREATE;
            }
            else if (value == CHAT_CREATE_OBSERVES.Name)
            {
                return CHAT_CREATE_OBSERVES;
            }
            else if (value == DEL_CHAT.Name)
            {
                return DEL_CHAT;
            }
            else if (value == ARCHIV_CHAT.Name)
            {
                return ARCHIV_CHAT;
            }
            else if (value == GET_CHAT_MESSAGES.Name)
            {
                return GET_CHAT_MESSAGES;
            }
            else if (value == CHAT_MESSAGES_DEL.Name)
            {
                return CHAT_MESSAGES_DEL;
            }
            else if (value == WEBSOCKET_OPENED.Name)
            {
                return WEBSOCKET_OPENED;
            }
            else if (value == USER_HAS_UEBERGABEBUCH.Name)
            {
                return USER_HAS_UEBERGABEBUCH;
            }
            else if (value == INVITE_USERS.Name)
            {
                return INVITE_USERS;
            }
            else if (value == GET_CLIENTS.Name)
            {
                return GET_CLIENTS;
            }
            else if (value == GET_CLIENT.Name)
            {
                return GET_CLIENT;
            }
            return null;
        }
    }
}
