// Stands in for Prism.Ioc (Prism.Core/Prism.Forms): IContainerRegistry and IContainerProvider, written from the app's calls.
using System;

namespace Prism.Ioc
{
    /// <summary>
    /// Registration side of the container, handed to App.RegisterTypes and the platform initializer.
    /// </summary>
    public interface IContainerRegistry
    {
        IContainerRegistry Register(Type from, Type to);

        IContainerRegistry RegisterSingleton(Type from, Type to);

        IContainerRegistry RegisterInstance(Type type, object instance);

        IContainerRegistry Register(Type from, Type to, string name);

        bool IsRegistered(Type type);
    }

    /// <summary>
    /// Resolution side of the container.
    /// </summary>
    public interface IContainerProvider
    {
        object Resolve(Type type);

        object Resolve(Type type, string name);
    }
}
