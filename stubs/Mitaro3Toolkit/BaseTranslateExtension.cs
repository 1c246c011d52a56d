// Stands in for the Mitaro3Toolkit library: the base of the app's {i18n:Translate} markup extension,
// written from the app's calls.
using System;
using System.Globalization;
using System.Resources;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Mitaro3Toolkit
{
    [ContentProperty("Text")]
    public abstract class BaseTranslateExtension : IMarkupExtension
    {
        public string Text { get; set; }

        public abstract ResourceManager getResourceManager();

        /// <summary>
        /// The app calls it with a null service provider too. A missing key gives the key itself.
        /// </summary>
        public object ProvideValue(IServiceProvider serviceProvider)
        {
            if (Text == null)
            {
                return "";
            }
            string translation = null;
            try
            {
                translation = getResourceManager().GetString(Text, CultureInfo.CurrentUICulture);
            }
            catch (MissingManifestResourceException)
            {
            }
            return translation ?? Text;
        }
    }
}
