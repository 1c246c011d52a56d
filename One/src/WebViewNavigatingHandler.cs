/*
 * Handler signature taking a sender and CookieNavigationEventArgs and returning nothing.
 */
using System;

namespace One
{
    public delegate void WebViewNavigatingHandler(Object sender, CookieNavigationEventArgs args);
}
