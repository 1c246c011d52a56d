/*
 * Starts push registration on Android by launching RegistrationIntentService once a Google Play
 * services check passes. Check failures are logged through the supplied logger and shown as a
 * toast. The logger is stored before the check because isPlayServicesAvailable writes to it, so
 * registerForPushNotifications must run before that check is used.
 */
using Android.Content;
using Android.Gms.Common;
using Android.Widget;
using Mitaro3Toolkit;
using Xamarin.Forms;

namespace One.Droid
{
    public class PushNotifications : IPushNotifications
    {

        IMitaroLogger _mitaroLogger;

        public void registerForPushNotifications(string openId, IMitaroLogger mitaroLogger)
        {
            _mitaroLogger = mitaroLogger;
            if (isPlayServicesAvailable())
            {
                var intent = new Intent(Forms.Context, typeof(RegistrationIntentService));
                Forms.Context.StartService(intent);
            }
        }

        public void UnregisterForPushNotification()
        {
        }


        /// <summary>
        /// Returns true on success and also for the user-resolvable result code 2. Other resolvable
        /// codes report the library's error text, and unresolvable ones report that push is not
        /// supported; both return false without offering any resolution dialog.
        /// </summary>
        private bool isPlayServicesAvailable()
        {
            int resultCode = GoogleApiAvailability.Instance.IsGooglePlayServicesAvailable(Forms.Context);
            if (resultCode != ConnectionResult.Success)
            {
                if (GoogleApiAvailability.Instance.IsUserResolvableError(resultCode))
                {
                    if (resultCode == 2)
                    {
                        return true;
                    }
                    else
                    {
                        _mitaroLogger.Error("Push Notifications: " + GoogleApiAvailability.Instance.GetErrorString(resultCode), null);
                        Toast.MakeText(Forms.Context, "Push Notifications: " + GoogleApiAvailability.Instance.GetErrorString(resultCode), ToastLength.Long).Show();
                        return false;
                    }
                }
                else
                {
                    _mitaroLogger.Error("PushNotifications werden nicht unterstützt", null);
                    Toast.MakeText(Forms.Context, "PushNotifications werden nicht unterstützt", ToastLength.Long).Show();
                    return false;
                }
            }
            return true;
        }

    }
}
