/*
 * Renders a WidgetWebView on Android with JavaScript enabled, a WebViewClient that passes page
 * events back to the Forms element, and a touch handler that shares scrolling with an ancestor
 * view. For each gesture, the handler decides once whether vertical movement wins and toggles
 * whether the view four parents up may intercept events. It then forwards the event to the native
 * view. Before each page loads, the client sets an "iPlanetDirectoryPro" cookie from the account
 * token. After loading, it parses the URL's cookies into a CookieCollection that it hands to
 * OnNavigated.
 */
using System;
using Android.Content;
using Android.Graphics;
using Android.Runtime;
using Android.Views;
using Java.Lang;
using One.Droid;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using static Android.Webkit.WebView;
using WebView = Xamarin.Forms.WebView;

namespace One.Droid
{
    public class WidgetWebViewRenderer : WebViewRenderer
    {
        /// <summary>
        /// Down position and latest Move position of the current gesture; deltas are measured from
        /// the Down point, not from the previous Move.
        /// </summary>
        private float downY, downX, upY, upX;
        /// <summary>
        /// Becomes true on the first Move that is more vertical than horizontal and stays true
        /// until Up, so later Moves in that gesture no longer change interception.
        /// </summary>
        private bool isScrollDirectionDecided;

        public WidgetWebViewRenderer(Context context) : base(context) { }

        protected override void OnElementChanged(ElementChangedEventArgs<WebView> e)
        {
            base.OnElementChanged(e);
            if (Control != null)
            {
                Control.Settings.JavaScriptEnabled = true;
            }
            // A client is attached only on the first element assignment; when the new element is a
            // WidgetWebView, the call below replaces it with an ExtendedWebViewClient.
            if (e.OldElement == null)
            {
                Control.SetWebViewClient(new WidgetWebViewClient(WidgetWebView));
            }

            // Removing before adding keeps a reused Control from holding the handler twice.
            if (e.OldElement != null)
            {
                Control.Touch -= Control_Touch;
            }

            if (e.NewElement != null)
            {
                Control.Touch += Control_Touch;
            }

            var webview = e.NewElement as WidgetWebView;
            if (webview != null && e.OldElement == null)
            {
                Control.SetWebViewClient(new Droid.Components.ExtendedWebViewClient(webview));
            }
        }

        private void Control_Touch(object sender, Android.Views.View.TouchEventArgs e)
        {
            switch (e.Event.Action)
            {
                // Claims the gesture at its start so the ancestor cannot take it before a
                // direction is known.
                case MotionEventActions.Down:
                    downY = e.Event.GetY();
                    downX = e.Event.GetX();
                    Control.Parent
                        .Parent.
                        Parent.
                        Parent.
                        RequestDisallowInterceptTouchEvent(true);
                    break;
                case MotionEventActions.Move:
                    upY = e.Event.GetY();
                    upX = e.Event.GetX();
                    float deltaY = downY - upY;
                    float deltaX = downX - upX;
                    if (!isScrollDirectionDecided)
                    {
                        // Example: Down at (100,100), Move to (40,110) gives |deltaX|=60 >
                        // |deltaY|=10, so the ancestor may intercept, but the direction stays
                        // undecided and a later mostly vertical Move can reclaim it; equal deltas
                        // change nothing.
                        if (System.Math.Abs(deltaX) > System.Math.Abs(deltaY))
                        {
                            Control.Parent
                                .Parent.
                                Parent.
                                Parent.
                                RequestDisallowInterceptTouchEvent(false);
                        }
                        else if (System.Math.Abs(deltaY) > System.Math.Abs(deltaX))
                        {
                            Control.Parent
                                .Parent.
                                Parent.
                                Parent.
                                RequestDisallowInterceptTouchEvent(true);
                            isScrollDirectionDecided = true;
                        }
                    }
                    break;
                // Resets the decision and the claim for the next gesture; every Up raises Tapped,
                // including one that ends a drag.
                case MotionEventActions.Up:
                    isScrollDirectionDecided = false;
                    Control.Parent
                        .Parent.
                        Parent.
                        Parent.
                        RequestDisallowInterceptTouchEvent(true);

                    WidgetWebView.RaiseTapped();
                    break;
                default:
                    break;
            }
            // Passed on explicitly so the native view still scrolls and handles taps after this
            // handler runs.
            Control.OnTouchEvent(e.Event);
        }

        public WidgetWebView WidgetWebView => Element as WidgetWebView;
    }

    internal class WidgetWebViewClient : Android.Webkit.WebViewClient
    {
        private readonly WidgetWebView _widgetWebView;

        internal WidgetWebViewClient(WidgetWebView widgetWebView)
        {
            _widgetWebView = widgetWebView;
        }

        public override void OnPageStarted(Android.Webkit.WebView view, string url, Bitmap favicon)
        {
            // The cookie is set before the base call and before OnNavigating, so it is in place
            // for the load that is starting.
            var cookieManager = Android.Webkit.CookieManager.Instance;

            cookieManager.SetAcceptCookie(true);

            var accountInfo = (One.Shared.AccountInformation)Xamarin.Forms.DependencyService.Get<IAccountInformation>(DependencyFetchTarget.GlobalInstance);
            string cookie = "iPlanetDirectoryPro=" + accountInfo.GetToken();
            cookieManager.SetCookie(url, cookie);

            base.OnPageStarted(view, url, favicon);
            _widgetWebView.OnNavigating(new CookieNavigationEventArgs() { Url = url });
        }

        public override void OnPageFinished(Android.Webkit.WebView view, string url)
        {
            string cookies = Android.Webkit.CookieManager.Instance.GetCookie(url);
            // With no cookies for the URL, OnNavigated is not raised for this page.
            if (cookies == null)
            {
                return;
            }

            System.Net.CookieCollection cookieCollection = new System.Net.CookieCollection();
            // Splits on '&' into name=value pairs and cuts a name at its first ':'; for example
            // "sid:x=5" gives Name "sid" and Value "5", and only the text between the first and
            // second '=' becomes the value.
            string[] cookieArray = cookies.Split('&');
            foreach (string item in cookieArray)
            {
                string[] nameAndValue = item.Split('=');
                if (nameAndValue[0].Contains(":"))
                {
                    nameAndValue[0] = nameAndValue[0].Substring(0, nameAndValue[0].IndexOf(":"));
                }
                cookieCollection.Add(new System.Net.Cookie() { Name = nameAndValue[0], Value = nameAndValue[1] });
                System.Console.WriteLine(nameAndValue[0] + ": " + nameAndValue[1]);
            }

            _widgetWebView.OnNavigated(new CookieNavigatedEventArgs() { Cookies = cookieCollection, Url = url });
        }
    }
}
