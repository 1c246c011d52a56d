/*
 * Stores two user settings, the login frequency and the widget short-name flag, in the
 * Xamarin.Forms application properties. Getters fall back to IMMER and false when the key is
 * absent or reading fails. Setters write the value and then persist the whole property store.
 */
using System;
using Xamarin.Forms;

namespace One.Droid
{
    public class Setting : ISetting
    {
        public Setting()
        {
        }

        public LoginFrequencyEnm GetLoginPreference()
        {
            try
            {
                if (Application.Current.Properties.ContainsKey("login_preference"))
                {
                    // SetLoginPreference stores value.Key, so FromKey must accept that key for the
                    // setting to round-trip.
                    return LoginFrequencyEnm.FromKey(Application.Current.Properties["login_preference"].ToString());
                }
                else
                {
                    return LoginFrequencyEnm.IMMER;
                }
            }
            catch (Exception)
            {
                return LoginFrequencyEnm.IMMER;
            }
        }

        /// <summary>
        /// Callers cannot await this async void method. A read right after it still sees the new
        /// value, because the in-memory property is set before the save starts.
        /// </summary>
        public async void SetLoginPreference(LoginFrequencyEnm value)
        {
            Application.Current.Properties["login_preference"] = value.Key;
            await Application.Current.SavePropertiesAsync();
        }

        public bool GetWidgetShortNamePreference()
        {
            try
            {
                if (Application.Current.Properties.ContainsKey("widget_shortname_preference"))
                {
                    // A stored value that is not a bool makes this cast throw, and the catch turns
                    // that into false.
                    return (bool)Application.Current.Properties["widget_shortname_preference"];
                }
                else
                {
                    return false;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        public async void SetWidgetShortNamePreference(bool isWidgetShortNameSelected)
        {
            Application.Current.Properties["widget_shortname_preference"] = isWidgetShortNameSelected;
            await Application.Current.SavePropertiesAsync();
        }

    }
}
