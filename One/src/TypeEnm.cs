/*
 * String-backed enumeration of message content types. Each pairs an upper-case Key with a
 * lower-case Name, and FromString resolves an incoming Name back to its instance.
 */
namespace One
{
    public sealed class TypeEnm
    {
        public static readonly TypeEnm SYSTEM = new TypeEnm("SYSTEM", "system");
        public static readonly TypeEnm TEXT = new TypeEnm("TEXT", "text");
        public static readonly TypeEnm IMAGE = new TypeEnm("IMAGE", "image");
        public static readonly TypeEnm IMAGE_GALLERY = new TypeEnm("IMAGE_GALLERY", "image_gallery");
        public static readonly TypeEnm AUDIO = new TypeEnm("AUDIO", "audion");
        public static readonly TypeEnm VIDEO = new TypeEnm("VIDEO", "video");
        public static readonly TypeEnm FILE = new TypeEnm("FILE", "file");


        public readonly string Key;
        public readonly string Name;

        /// <summary>
        /// The constructor is private, so these seven fields are the only instances.
        /// </summary>
        private TypeEnm(string key, string name)
        {
            this.Key = key;
            this.Name = name;
        }

        /// <summary>
        /// Whole-string, case-sensitive match on Name, in declaration order. For example,
        /// "image_gallery" returns IMAGE_GALLERY and is never caught by the earlier "image" check,
        /// while "TEXT" or null return null.
        /// </summary>
        public static TypeEnm FromString(string value)
        {
            if (value == SYSTEM.Name)
            {
                return SYSTEM;
            }
            else if (value == TEXT.Name)
            {
                return TEXT;
            }
            else if (value == IMAGE.Name)
            {
                return IMAGE;
            }
            else if (value == IMAGE_GALLERY.Name)
            {
                return IMAGE_GALLERY;
            }
            else if (value == AUDIO.Name)
            {
                return AUDIO;
            }
            else if (value == VIDEO.Name)
            {
                return VIDEO;
            }
            else if (value == FILE.Name)
            {
                return FILE;
            }
            return null;
        }
    }
}
