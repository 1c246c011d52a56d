/*
 * String-backed enumeration of chat client platforms, where each instance pairs an upper-case Key
 * with a lower-case Name. FromString maps a Name back to its instance.
 */
namespace One
{
    public sealed class ChatAnwendungEnm
    {
        public static readonly ChatAnwendungEnm WEB = new ChatAnwendungEnm("WEB", "web");
        public static readonly ChatAnwendungEnm IOS = new ChatAnwendungEnm("IOS", "ios");
        public static readonly ChatAnwendungEnm ANDROID = new ChatAnwendungEnm("ANDROID", "android");
        public static readonly ChatAnwendungEnm WIN_PHONE = new ChatAnwendungEnm("WIN_PHONE", "winPhone");
        public static readonly ChatAnwendungEnm WINDOWS = new ChatAnwendungEnm("WINDOWS", "windows");


        public readonly string Key;
        public readonly string Name;

        /// <summary>
        /// The constructor is private, so the five static fields are the only instances and they
        /// can be compared by reference.
        /// </summary>
        private ChatAnwendungEnm(string key, string name)
        {
            this.Key = key;
            this.Name = name;
        }

        /// <summary>
        /// Matches case-sensitively against Name only. For example, "ios" returns IOS, while "IOS"
        /// (the Key), null or unknown text return null.
        /// </summary>
        public static ChatAnwendungEnm FromString(string value)
        {
            if (value == WEB.Name)
            {
                return WEB;
            }
            else if (value == IOS.Name)
            {
                return IOS;
            }
            else if (value == ANDROID.Name)
            {
                return ANDROID;
            }
            else if (value == WIN_PHONE.Name)
            {
                return WIN_PHONE;
            }
            else if (value == WINDOWS.Name)
            {
                return WINDOWS;
            }
            return null;
        }
    }
}
