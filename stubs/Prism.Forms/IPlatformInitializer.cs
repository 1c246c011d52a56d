// Stands in for Prism.IPlatformInitializer (Prism.Forms), written from the app's calls.
using Prism.Ioc;

namespace Prism
{
    /// <summary>
    /// The platform project's registrations, run after App.RegisterTypes.
    /// </summary>
    public interface IPlatformInitializer
    {
        void RegisterTypes(IContainerRegistry containerRegistry);
    }
}
