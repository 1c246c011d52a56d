// Stands in for the namespace Prism.Navigation.TabbedPages (Prism.Forms); the app only imports it.
namespace Prism.Navigation.TabbedPages
{
    internal static class NamespaceMarker
    {
    }
}
