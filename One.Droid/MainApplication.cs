/*
 * Registers for activity lifecycle callbacks when the process starts.
 * CrossCurrentActivity.Current.Activity is set to the activity most recently created, started or
 * resumed, so code using that plugin can reach it. The other callbacks do nothing.
 */
using System;
using Android.App;
using Android.Content;
using Android.OS;
using Java.Interop;
using Plugin.CurrentActivity;

namespace One.Droid
{



    [Application]
    public class MainApplication : Application, Application.IActivityLifecycleCallbacks
    {

        /// <summary>
        /// Xamarin.Android requires this handle constructor on Application subclasses so the
        /// runtime can create the managed object.
        /// </summary>
        public MainApplication(IntPtr handle, Android.Runtime.JniHandleOwnership transer)
            : base(handle, transer)
        {
        }

        public override void OnCreate()
        {
            base.OnCreate();

            RegisterActivityLifecycleCallbacks(this);
        }
        public override void OnTerminate()
        {
            base.OnTerminate();
            UnregisterActivityLifecycleCallbacks(this);
        }
        public void OnActivityCreated(Activity activity, Bundle savedInstanceState)
        {
            CrossCurrentActivity.Current.Activity = activity;
        }
        public void OnActivityDestroyed(Activity activity)
        {
        }

        public void OnActivityPaused(Activity activity)
        {
        }
        public void OnActivityResumed(Activity activity)
        {
            CrossCurrentActivity.Current.Activity = activity;
        }

        public void OnActivitySaveInstanceState(Activity activity, Bundle outState)
        {
        }

        public void OnActivityStarted(Activity activity)
        {
            CrossCurrentActivity.Current.Activity = activity;
        }
        public void OnActivityStopped(Activity activity)
        {
        }

    }
}
