/*
 * A WebView subclass that adds height properties, a cookie collection and its own navigation
 * events. OnNavigated raises CstomNavigated and then stores the cookies from its arguments, while
 * OnNavigating only raises CustomNavigating. RaiseTapped broadcasts "WidgetUsed" through
 * MessagingCenter with this view as the sender. OnWebViewNavigated only writes the navigation
 * result to the console.
 */
using System;
using System.Net;
using Xamarin.Forms;

namespace One
{
    //
    // Summary:
    //     A View that can be used to display XHTML Web pages.
    public class WidgetWebView : WebView
    {
        private double _heightRequest;

        private double _frameHeightRequest;

        private CookieCollection _cookies;

        public event WebViewNavigatedHandler CstomNavigated;

        public event WebViewNavigatingHandler CustomNavigating;

        public double HeightRequest
        {
            get
            {
                return _heightRequest;
            }
            set
            {
                if (_heightRequest != value)
                {
                    _heightRequest = 471.0;
                    OnPropertyChanged("HeightRequest");
                }
            }
        }

        /// <summary>
        /// Exact double comparison: a change notice fires only for a value that differs from the
        /// stored one.
        /// </summary>
        public double FrameHeightRequest
        {
            get
            {
                return _frameHeightRequest;
            }
            set
            {
                if (_frameHeightRequest != value)
                {
                    _frameHeightRequest = value;
                    OnPropertyChanged("FrameHeightRequest");
                }
            }
        }

        /// <summary>
        /// Its signature fits a WebNavigated handler. It writes one console line per result and
        /// changes no state.
        /// </summary>
        public void OnWebViewNavigated(object sender, WebNavigatedEventArgs e)
        {
            switch (e.Result)
            {
                case WebNavigationResult.Cancel:
                    Console.WriteLine("!!!!!!!!!!!!!!!!!! CANCEL !!!!!!!!!!!!!!!!!!");
                    break;
                case WebNavigationResult.Failure:
                    Console.WriteLine("!!!!!!!!!!!!!!!!!! FAILURE !!!!!!!!!!!!!!!!!!");
                    break;
                case WebNavigationResult.Success:
                    Console.WriteLine("!!!!!!!!!!!!!!!!!! SUCCESS !!!!!!!!!!!!!!!!!!");
                    break;
                case WebNavigationResult.Timeout:
                    Console.WriteLine("!!!!!!!!!!!!!!!!!! TIMEOUT !!!!!!!!!!!!!!!!!!");
                    break;
                default:
                    Console.WriteLine("!!!!!!!!!!!!!!!!!! Hmm.. !!!!!!!!!!!!!!!!!!");
                    break;
            }
        }

        public CookieCollection Cookies
        {
            get
            {
                return _cookies;
            }
            // Only this class and subclasses can set cookies. A notice fires only when
            // object.Equals reports a different collection, and null to null raises nothing.
            protected set
            {
                if (!object.Equals(_cookies, value))
                {
                    _cookies = value;
                    OnPropertyChanged("Cookies");
                }
            }
        }

        /// <summary>
        /// Handlers run before Cookies is updated, so during the event the Cookies property still
        /// holds the previous navigation's collection. The new one is in args.Cookies.
        /// </summary>
        public virtual void OnNavigated(CookieNavigatedEventArgs args)
        {
            if (this.CstomNavigated != null)
            {
                this.CstomNavigated.Invoke(this, args);
            }
            this.Cookies = args.Cookies;
        }

        public virtual void OnNavigating(CookieNavigationEventArgs args)
        {
            // With no subscribers, the null-conditional call does nothing.
            this.CustomNavigating?.Invoke(this, args);
        }

        /// <summary>
        /// Receivers must subscribe with WidgetWebView as the sender type and the exact message
        /// "WidgetUsed", or they will not receive it.
        /// </summary>
        public void RaiseTapped()
        {
            MessagingCenter.Send(this, "WidgetUsed");
        }

    }

    /// <summary>
    /// Event data for a navigation that is starting, carrying only the target address.
    /// </summary>
    public class CookieNavigationEventArgs : System.EventArgs
    {
        public string Url { get; set; }
    }

    /// <summary>
    /// Adds the cookies and navigation mode reported once navigation finishes. OnNavigated copies
    /// Cookies into the view.
    /// </summary>
    public class CookieNavigatedEventArgs : CookieNavigationEventArgs
    {
        public CookieCollection Cookies { get; set; }

        public CookieNavigationMode NavigationMode { get; set; }
    }
}
