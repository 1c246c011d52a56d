// Stands in for the namespace Prism.Behaviors (Prism.Forms); the app only imports it.
namespace Prism.Behaviors
{
    internal static class NamespaceMarker
    {
    }
}
