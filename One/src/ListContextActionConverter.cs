/*
 * A binding converter for list context-action labels. A bool becomes a localized label: true maps
 * to gruppe_verlassen and false to delete_chat. A string gets " entfernen" appended. Any other
 * value, and every ConvertBack, passes the value through unchanged.
 */
using System;
using System.Globalization;
using System.Linq.Expressions;
using Xamarin.Forms;

namespace One
{
    public class ListContextActionConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is bool)
            {
                if ((bool)value == true)  
                {  
                    return AppResources.gruppe_verlassen;
                }
                else  
                {  
                    return AppResources.delete_chat; 
                } 
            }
            else if (value is string)
            {
                // For example, the value "Bild" becomes "Bild entfernen". The suffix is fixed
                // text, not a localized resource.
                return string.Format("{0} {1}", value, "entfernen");
            }

            return value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value;
        }
    }
}
