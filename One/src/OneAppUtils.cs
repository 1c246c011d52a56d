/*
 * Static helpers that cast Xamarin.Forms Application.Current to App and read or write its Guid.
 */
using System;

namespace One
{
    public class OneAppUtils
    {        
        public static App CurrentApplication()
        {
            // Returns null when Current is null. It throws InvalidCastException when Current is
            // another Application type.
            return (App)Xamarin.Forms.Application.Current;
        }

        public static string getGuid()
        {
            // Throws NullReferenceException if there is no current application.
            return ((App)Xamarin.Forms.Application.Current).Guid;
        }

        public static void setGuid(string guid)
        {
            ((App)Xamarin.Forms.Application.Current).Guid = guid;
        }
    }
}
