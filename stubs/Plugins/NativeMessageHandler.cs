// Stands in for ModernHttpClient.NativeMessageHandler; the app creates it with new
// NativeMessageHandler() (sometimes with UseCookies, AllowAutoRedirect or CookieContainer set),
// assigns it to HttpClientHandler fields, hands it to HttpClient and derives
// ImageLoadingClientHandler from it (overriding SendAsync).
using System.Net.Http;

namespace ModernHttpClient
{
    /// <summary>
    /// The platform's HTTP stack; on this machine that is .NET's own handler.
    /// </summary>
    public class NativeMessageHandler : HttpClientHandler
    {
    }
}
