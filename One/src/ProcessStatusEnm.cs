/*
 * String-backed enumeration of three process states. Each pairs an upper-case Key with a
 * lower-case Name, and no parser is provided.
 */
namespace One
{
    public sealed class ProcessStatusEnm
    {
        public static readonly ProcessStatusEnm OFFEN = new ProcessStatusEnm("OFFEN", "offen");
        public static readonly ProcessStatusEnm GESENDET = new ProcessStatusEnm("GESENDET", "gesendet");
        public static readonly ProcessStatusEnm EMPFANGEN = new ProcessStatusEnm("EMPFANGEN", "empfangen");


        public readonly string Key;
        public readonly string Name;

        /// <summary>
        /// The constructor is private, so OFFEN, GESENDET and EMPFANGEN are the only instances.
        /// </summary>
        private ProcessStatusEnm(string key, string name)
        {
            this.Key = key;
            this.Name = name;
        }
    }
}
