/*
 * Handler signature taking a sender and CookieNavigatedEventArgs and returning nothing.
 */
using System;

namespace One
{
    public delegate void WebViewNavigatedHandler(Object sender, CookieNavigatedEventArgs args);
}
