// Stands in for the Mitaro3Toolkit library: its service locator (DependencyServiceManager, IDependencyService,
// DependencyServiceWrapper), written from the app's calls.
using Prism;
using Prism.Ioc;

namespace Mitaro3Toolkit
{
    /// <summary>
    /// The global locator the app asks for its services. It is there from the start, since App.xaml's
    /// resources already ask it before Toolkit.Init; MainPageViewModel later sets the container's
    /// IDependencyService.
    /// </summary>
    public static class DependencyServiceManager
    {
        public static IDependencyService DependencyService { get; set; } = new DependencyServiceWrapper();
    }

    public interface IDependencyService
    {
        /// <summary>
        /// Returns the service registered for T, or null when none is registered.
        /// </summary>
        T Get<T>() where T : class;
    }

    /// <summary>
    /// Resolves from the container of the running Prism application; what is not registered there
    /// comes from Xamarin.Forms' DependencyService (null when registered nowhere).
    /// </summary>
    public class DependencyServiceWrapper : IDependencyService
    {
        public T Get<T>() where T : class
        {
            IContainerProvider container = (Xamarin.Forms.Application.Current as PrismApplicationBase)?.Container;
            if (container != null && (!(container is IContainerRegistry registry) || registry.IsRegistered(typeof(T))))
            {
                T service = container.Resolve(typeof(T)) as T;
                if (service != null)
                {
                    return service;
                }
            }
            return Xamarin.Forms.DependencyService.Get<T>();
        }
    }
}
