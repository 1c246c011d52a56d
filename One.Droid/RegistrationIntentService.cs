/*
 * Handles push-token registration in the background: each queued intent reads the current Firebase
 * token, sends it to the app server for the current user and subscribes the device to the global
 * topic. A static lock serialises this work across service instances. The last token the server
 * accepted is kept in shared preferences, so an unchanged token is not sent again.
 */
using System;
using Android.App;
using Android.Content;
using Mitaro3Toolkit;
using Mitaro3Toolkit.Droid;
using Firebase.Iid;
using Firebase.Messaging;

namespace One.Droid
{
    [Service(Exported = false)]
    public class RegistrationIntentService : IntentService
    {
        private static object locker = new object();
        public const string SHAREDPREF_KEY_PUSHNOT_TOKEN = "SHAREDPREF_KEY_PUSHNOT_TOKEN";

        public RegistrationIntentService() : base("RegistrationIntentService")
        {

        }

        /// <summary>
        /// Exceptions thrown while reading the token or starting the two steps are logged here
        /// rather than ending the service.
        /// </summary>
        protected override void OnHandleIntent(Intent intent)
        {
            try
            {
                lock (locker)
                {
                    var refreshedTokenCurrentUser = FirebaseInstanceId.Instance.Token;
                    MitaroLogging.Instance.Info("GCM Registration Token received");
                    SendRegistrationToAppServer(refreshedTokenCurrentUser);
                    Subscribe(refreshedTokenCurrentUser);
                }
            }
            catch (Exception ex)
            {
                MitaroLogging.Instance.Error("Failed to get a registration token", ex);
            }
        }

        /// <summary>
        /// Does nothing when no user with an openId is signed in. The token is sent only when it
        /// differs from the stored copy. Both CurrentUserManager and the preferences are updated
        /// only after the server reports success, so a failed registration is tried again on the
        /// next refresh.
        /// </summary>
        private async void SendRegistrationToAppServer(string token)
        {
            if (CurrentUserManager.Instance.CurrentUser == null || string.IsNullOrEmpty(CurrentUserManager.Instance.CurrentUser.openId))
            {
                return;
            }
            var currentPushNotificationTokenBackup = SharedPreferencesHelper.Instance.readString(SHAREDPREF_KEY_PUSHNOT_TOKEN);
            if (!currentPushNotificationTokenBackup.Equals(token))
            {
                IChatRestful chatRestful = DependencyServiceManager.DependencyService.Get<IChatRestful>();
                bool isRegisterSuccessful = await chatRestful.RegisterTokenForPushNotification(token, CurrentUserManager.Instance.CurrentUser.openId);
                if (isRegisterSuccessful)
                {
                    CurrentUserManager.Instance.PushNotificationToken = token;
                    SharedPreferencesHelper.Instance.writeString(SHAREDPREF_KEY_PUSHNOT_TOKEN, token);
                }
            }
        }

        private void Subscribe(string token)
        {
            var pubSub = FirebaseMessaging.Instance;
            pubSub.SubscribeToTopic("global");
        }
    }
}
