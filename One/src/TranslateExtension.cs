/*
 * Translation markup extension that supplies a ResourceManager for the "One.AppResources"
 * resources in this assembly to its base class.
 */
using Mitaro3Toolkit;
using System.Resources;
using System.Reflection;

namespace One
{
    public class TranslateExtension : BaseTranslateExtension
    {
        const string resourceId = "One.AppResources";

        public override ResourceManager getResourceManager()
        {
            // A new ResourceManager is created on every call. The base name must match the
            // embedded resource name, or lookups fail.
            return new ResourceManager(resourceId, typeof(TranslateExtension).GetTypeInfo().Assembly);
        }
    }
}
