/*
 * When the instance-ID token is refreshed, starts RegistrationIntentService, which reads the
 * current token itself, so the token read here is not passed on.
 */
using Android.App;
using Firebase.Iid;

namespace One.Droid
{
    [Service(Exported = false), IntentFilter(new[] { "com.google.firebase.INSTANCE_ID_EVENT" })]
    public class InstanceIdListenerService : FirebaseInstanceIdService
    {
        public override void OnTokenRefresh()
        {
            var refreshedToken = FirebaseInstanceId.Instance.Token;

            var intent = new Android.Content.Intent(this, typeof(RegistrationIntentService));
            StartService(intent);
        }
    }
}
