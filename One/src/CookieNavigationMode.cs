namespace One
{
    /// <summary>
    /// How a cookie web view navigation came about. Only carried by CookieNavigatedEventArgs; no
    /// caller reads a value.
    /// </summary>
    public enum CookieNavigationMode
    {
    }
}
