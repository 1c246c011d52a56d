/*
 * String-backed enumeration of three login repeat settings. Each pairs a stable Key with a Name
 * read from AppResources. Instances are resolved from a Key, from a translated display name, or
 * from a bare member name. getTranslatedName reads the resources again at call time.
 */
namespace One
{
    public sealed class LoginFrequencyEnm
    {
        /// <summary>
        /// Name is read from AppResources once, when the type is initialised. It keeps that text
        /// even if the UI culture changes later, unlike getTranslatedName.
        /// </summary>
        public static readonly LoginFrequencyEnm EINMAL = new LoginFrequencyEnm("EINMAL", AppResources.login_repeat_never);
        public static readonly LoginFrequencyEnm TAEGLICH = new LoginFrequencyEnm("TAEGLICH", AppResources.login_repeat_daily);
        public static readonly LoginFrequencyEnm IMMER = new LoginFrequencyEnm("IMMER", AppResources.login_repeat_open);
    

        public readonly string Key;
        public readonly string Name;

        /// <summary>
        /// The constructor is private, so EINMAL, TAEGLICH and IMMER are the only instances, and
        /// reference comparison between them is valid.
        /// </summary>
        private LoginFrequencyEnm(string key, string name)
        {
            this.Key = key;
            this.Name = name;
        }

        /// <summary>
        /// Exact, case-sensitive match on Key. For example, "TAEGLICH" returns TAEGLICH, while
        /// "taeglich" or null return null.
        /// </summary>
        public static LoginFrequencyEnm FromKey(string key)
        {
            if (key == EINMAL.Key)
            {
                return EINMAL;
            }
            else if (key == TAEGLICH.Key)
            {
                return TAEGLICH;
            }
            else if (key == IMMER.Key)
            {
                return IMMER;
            }
            return null;
        }

        /// <summary>
        /// Compares against the resource strings for the current culture, not the stored Name. This
        /// keeps a value picked from a translated list resolvable after the culture changes.
        /// Unmatched text returns null.
        /// </summary>
        public static LoginFrequencyEnm FromTranslatedName(string translatedName)
        {
            if (translatedName == AppResources.login_repeat_never)
            {
                return EINMAL;
            }
            else if (translatedName == AppResources.login_repeat_daily)
            {
                return TAEGLICH;
            }
            else if (translatedName == AppResources.login_repeat_open)
            {
                return IMMER;
            }
            return null;
        }

        /// <summary>
        /// Looks up the resource text at call time by Key. It returns string.Empty if the Key
        /// matches none of the three.
        /// </summary>
        public string getTranslatedName()
        {
            if (this == null)
            {
                return string.Empty;
            }
            else if (Key == EINMAL.Key)
            {
                return AppResources.login_repeat_never;
            }
            else if (Key == TAEGLICH.Key)
            {
                return AppResources.login_repeat_daily;
            }
            else if (Key == IMMER.Key)
            {
                return AppResources.login_repeat_open;
            }
            return string.Empty;
        }

        /// <summary>
        /// Both sides are built as "LoginFrequencyEnm.&lt;x&gt;.Key", so the switch matches only
        /// when frequency exactly equals a member name. For example, "IMMER" returns IMMER. Null
        /// produces "LoginFrequencyEnm..Key" and falls to default, returning null.
        /// </summary>
        public static LoginFrequencyEnm ParseFromString(string frequency)
        {
            switch (nameof(LoginFrequencyEnm) + "." + frequency + ".Key")
            {
                case nameof(LoginFrequencyEnm) + "." + nameof(EINMAL) + ".Key":
                    return EINMAL;
                case nameof(LoginFrequencyEnm) + "." + nameof(TAEGLICH) + ".Key":
                    return TAEGLICH;
                case nameof(LoginFrequencyEnm) + "." + nameof(IMMER) + ".Key":
                    return IMMER;
                default:
                    return null;
            }
        }
    }
}
