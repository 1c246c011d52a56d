// Stands in for the namespace Rg.Plugins.Popup.Extensions (navigation extension methods); the
// app only imports it.
namespace Rg.Plugins.Popup.Extensions
{
    internal static class NamespaceMarker
    {
    }
}
