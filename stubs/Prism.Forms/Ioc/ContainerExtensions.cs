// Stands in for Prism.Ioc's generic registration and resolution helpers (Prism.Core/Prism.Forms), written from the app's calls.
using System;

namespace Prism.Ioc
{
    public static class IContainerRegistryExtensions
    {
        public static IContainerRegistry Register<T>(this IContainerRegistry containerRegistry)
        {
            return containerRegistry.Register(typeof(T), typeof(T));
        }

        public static IContainerRegistry Register<TFrom, TTo>(this IContainerRegistry containerRegistry) where TTo : TFrom
        {
            return containerRegistry.Register(typeof(TFrom), typeof(TTo));
        }

        public static IContainerRegistry RegisterSingleton<T>(this IContainerRegistry containerRegistry)
        {
            return containerRegistry.RegisterSingleton(typeof(T), typeof(T));
        }

        public static IContainerRegistry RegisterSingleton<TFrom, TTo>(this IContainerRegistry containerRegistry) where TTo : TFrom
        {
            return containerRegistry.RegisterSingleton(typeof(TFrom), typeof(TTo));
        }

        public static IContainerRegistry RegisterInstance<T>(this IContainerRegistry containerRegistry, T instance)
        {
            return containerRegistry.RegisterInstance(typeof(T), instance);
        }

        public static bool IsRegistered<T>(this IContainerRegistry containerRegistry)
        {
            return containerRegistry.IsRegistered(typeof(T));
        }
    }

    public static class IContainerProviderExtensions
    {
        public static T Resolve<T>(this IContainerProvider provider)
        {
            return (T)provider.Resolve(typeof(T));
        }
    }
}

namespace Prism.Ioc
{
    /// <summary>
    /// Page registration for navigation: the page is resolved by its name (the class name unless given).
    /// </summary>
    public static class NavigationRegistrationExtensions
    {
        public static IContainerRegistry RegisterForNavigation<TView>(this IContainerRegistry containerRegistry, string name = null)
            where TView : Xamarin.Forms.Page
        {
            // This stub only adds the named container registration, whereas Prism's
            // RegisterForNavigation also records the name and page type in its
            // PageNavigationRegistry.
            return containerRegistry.Register(typeof(object), typeof(TView), string.IsNullOrEmpty(name) ? typeof(TView).Name : name);
        }

        public static IContainerRegistry RegisterForNavigation<TView, TViewModel>(this IContainerRegistry containerRegistry, string name = null)
            where TView : Xamarin.Forms.Page
            where TViewModel : class
        {
            Prism.Mvvm.ViewModelLocationProvider.Register(typeof(TView).ToString(), typeof(TViewModel));
            return containerRegistry.RegisterForNavigation<TView>(name);
        }
    }
}
