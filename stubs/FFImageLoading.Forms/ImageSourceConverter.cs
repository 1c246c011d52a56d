// Stands in for FFImageLoading.Forms.ImageSourceConverter; the app calls
// new FFImageLoading.Forms.ImageSourceConverter().ConvertFromInvariantString("ic_widget_default.png"),
// and XAML converts the placeholder file names of CachedImage through it.
using System;
using Xamarin.Forms;

namespace FFImageLoading.Forms
{
    /// <summary>
    /// Turns text into an ImageSource: an absolute non-file URI becomes a UriImageSource,
    /// anything else a file.
    /// </summary>
    public class ImageSourceConverter : TypeConverter
    {
        public override object ConvertFromInvariantString(string value)
        {
            if (value == null)
            {
                return null;
            }
            if (Uri.TryCreate(value, UriKind.Absolute, out var uri) && uri.Scheme != Uri.UriSchemeFile)
            {
                return ImageSource.FromUri(uri);
            }
            return ImageSource.FromFile(value);
        }
    }
}
