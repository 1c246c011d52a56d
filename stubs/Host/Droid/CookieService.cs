// Stands in for One.Droid.CookieService (One.Droid/CookieService.cs), which writes the login token as the
// iPlanetDirectoryPro cookie into Android's CookieManager for the web views. The host has no web view: it keeps
// the cookie it was given.
using System;
using Mitaro3Toolkit;

namespace One.Droid
{
    public class CookieService : ICookieService
    {
        /// <summary>
        /// The cookie set last ("iPlanetDirectoryPro=token"); null until the first login.
        /// </summary>
        public static string Cookie { get; private set; }

        public void SetCookie(string token)
        {
            IMitaroLogger _mitaroLogger = DependencyServiceManager.DependencyService.Get<IMitaroLogger>();

            try
            {
                // A null token still writes the cookie, with an empty value, as on Android.
                Cookie = "iPlanetDirectoryPro=" + token;
            }
            catch (Exception ex)
            {
                // Failures are logged and swallowed, so callers never see an exception from here.
                _mitaroLogger.Error(ex.Message, ex);
            }
        }
    }
}
