/*
 * Sets the same iPlanetDirectoryPro cookie, carrying the given token, for three hosts in Android's
 * shared CookieManager, after turning cookie acceptance on. Any exception is logged through the
 * IMitaroLogger resolved at the start of each call and is not thrown.
 */
using Android.App;
using Android.Webkit;
using Mitaro3Toolkit;
using Mitaro3Toolkit.Converters;
using Mitaro3Toolkit.Renderer;
using System;

namespace One.Droid
{
    public class CookieService : ICookieService
    {
        public void SetCookie(string token)
        {
            IMitaroLogger _mitaroLogger = DependencyServiceManager.DependencyService.Get<IMitaroLogger>();

            try
            {
                CookieManager cookieManager = CookieManager.Instance;
                if(cookieManager != null)
                {
                    cookieManager.SetAcceptCookie(true);
                }
                if(cookieManager != null)
                {
                    // The value is the cookie name plus the token; a null token concatenates as an
                    // empty string, so the cookie is still set with an empty value.
                    cookieManager.SetCookie("https://host-a.example/", "iPlanetDirectoryPro=" + token);
                }
                if(cookieManager != null)
                {
                    cookieManager.SetCookie("https://host-b.example/", "iPlanetDirectoryPro=" + token);
                }
                if(cookieManager != null)
                {
                    cookieManager.SetCookie("https://host-c.example/", "iPlanetDirectoryPro=" + token);
                }
            }
            catch (Exception ex)
            {
                _mitaroLogger.Error(ex.Message, ex);
            }
        }
    }
}
