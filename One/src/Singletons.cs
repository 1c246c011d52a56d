/*
 * Lazily created singleton holding two settable shared references, for account information and
 * settings.
 */
using System;

namespace One
{
    public sealed class Singletons
    {
        private static readonly Lazy<Singletons> _instance =
            new Lazy<Singletons>(() => new Singletons());

        public static Singletons Instance { get { return _instance.Value; } }


        
        /// <summary>
        /// Null until some caller assigns it. Nothing here sets either property.
        /// </summary>
        public IAccountInformation AccountInformation { get; set; }

        public ISetting Setting { get; set; }




      
    }
}
