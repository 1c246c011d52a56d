/*
 * Sizes a WidgetWebView to its loaded page and then shows it. When a page finishes, it polls the
 * web view's content height every 200 ms, up to ten times (about two seconds), and copies that
 * height to the control.
 */
using System.Threading.Tasks;

using Android.Webkit;

namespace One.Droid.Components
{
    public class ExtendedWebViewClient : WebViewClient
    {
        private readonly WidgetWebView _control;

        public ExtendedWebViewClient(WidgetWebView control)
        {
            _control = control;
        }

        public override async void OnPageFinished(WebView view, string url)
        {
            if (_control != null)
            {
                // If the height is still zero after all ten tries, zero is applied and the control
                // is shown anyway.
                for (int i = 10; (view.ContentHeight == 0) && (i > 0); i--)
                {
                    await Task.Delay(200);
                }
                _control.HeightRequest = view.ContentHeight;
                _control.IsVisible = true;
            }

            base.OnPageFinished(view, url);
        }
    }
}
