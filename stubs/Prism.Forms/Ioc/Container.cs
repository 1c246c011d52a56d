// Stands in for the DryIoc container behind Prism.DryIoc (Prism.Ioc.IContainerRegistry/IContainerProvider),
// written from the app's calls: transient, singleton, instance and named (navigation) registrations,
// constructor injection.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Prism.Ioc
{
    /// <summary>
    /// A small container. A type is built through its public constructor with the most parameters
    /// that can all be supplied; a concrete class that was never registered is built the same way.
    /// </summary>
    internal sealed class Container : IContainerRegistry, IContainerProvider
    {
        private sealed class Registration
        {
            public Type Implementation;
            public Func<Container, object> Factory;
            public bool Singleton;
            public object Instance;
        }

        private readonly Dictionary<(Type, string), Registration> _registrations = new Dictionary<(Type, string), Registration>();
        private readonly object _singletonLock = new object();

        #region IContainerRegistry

        public IContainerRegistry Register(Type from, Type to)
        {
            return Register(from, to, null);
        }

        public IContainerRegistry Register(Type from, Type to, string name)
        {
            Set(from, name, new Registration { Implementation = to });
            return this;
        }

        public IContainerRegistry RegisterSingleton(Type from, Type to)
        {
            Set(from, null, new Registration { Implementation = to, Singleton = true });
            return this;
        }

        public IContainerRegistry RegisterInstance(Type type, object instance)
        {
            Set(type, null, new Registration { Instance = instance, Singleton = true });
            return this;
        }

        public bool IsRegistered(Type type)
        {
            lock (_registrations)
            {
                return _registrations.ContainsKey((type, string.Empty));
            }
        }

        /// <summary>
        /// Prism's own services that are built per request (e.g. a navigation service).
        /// </summary>
        internal void RegisterFactory(Type type, Func<Container, object> factory, bool singleton)
        {
            Set(type, null, new Registration { Factory = factory, Singleton = singleton });
        }

        private void Set(Type type, string name, Registration registration)
        {
            lock (_registrations)
            {
                // A later registration replaces an earlier one, so the app can replace Prism's defaults.
                _registrations[(type, name ?? string.Empty)] = registration;
            }
        }

        #endregion

        #region IContainerProvider

        public object Resolve(Type type)
        {
            return Resolve(type, null, null);
        }

        public object Resolve(Type type, string name)
        {
            return Resolve(type, name, null);
        }

        /// <summary>
        /// Resolves with some parameter types given (the navigation service of the view a view model belongs to).
        /// </summary>
        internal object Resolve(Type type, string name, IDictionary<Type, object> overrides)
        {
            if (string.IsNullOrEmpty(name) && overrides != null && overrides.TryGetValue(type, out var given))
            {
                return given;
            }
            var registration = Find(type, name);
            if (registration == null)
            {
                if (!string.IsNullOrEmpty(name))
                {
                    throw new InvalidOperationException($"Nothing is registered for {type.FullName} under the name '{name}'.");
                }
                if (type == typeof(IContainerProvider) || type == typeof(IContainerRegistry))
                {
                    return this;
                }
                if (!IsConstructible(type))
                {
                    throw new InvalidOperationException($"{type.FullName} is not registered and cannot be constructed.");
                }
                return Construct(type, overrides);
            }
            if (!registration.Singleton)
            {
                return registration.Factory != null ? registration.Factory(this) : Construct(registration.Implementation, overrides);
            }
            lock (_singletonLock)
            {
                if (registration.Instance == null)
                {
                    // A singleton is shared, so it is built without the per-view overrides.
                    registration.Instance = registration.Factory != null ? registration.Factory(this) : Construct(registration.Implementation, null);
                }
                return registration.Instance;
            }
        }

        #endregion

        private Registration Find(Type type, string name)
        {
            lock (_registrations)
            {
                _registrations.TryGetValue((type, name ?? string.Empty), out var registration);
                return registration;
            }
        }

        private static bool IsConstructible(Type type)
        {
            return type.IsClass && !type.IsAbstract && type != typeof(string) && !typeof(Delegate).IsAssignableFrom(type)
                && !type.ContainsGenericParameters && type.GetConstructors().Length > 0;
        }

        /// <summary>
        /// A parameter is supplied when given, registered, or a concrete class that is not a view: a page or view
        /// is never injected (so a NavigationPage is built through its parameterless constructor, not around a new Page).
        /// </summary>
        private bool CanSupply(ParameterInfo parameter, IDictionary<Type, object> overrides)
        {
            var type = parameter.ParameterType;
            return parameter.HasDefaultValue
                || (overrides != null && overrides.ContainsKey(type))
                || Find(type, null) != null
                || type == typeof(IContainerProvider) || type == typeof(IContainerRegistry)
                || (IsConstructible(type) && !typeof(Xamarin.Forms.BindableObject).IsAssignableFrom(type));
        }

        private object Construct(Type type, IDictionary<Type, object> overrides)
        {
            var constructor = type.GetConstructors()
                .OrderByDescending(c => c.GetParameters().Length)
                .FirstOrDefault(c => c.GetParameters().All(p => CanSupply(p, overrides)));
            if (constructor == null)
            {
                throw new InvalidOperationException($"{type.FullName} has no public constructor whose parameters can all be resolved.");
            }
            var arguments = constructor.GetParameters()
                .Select(p => p.HasDefaultValue && Find(p.ParameterType, null) == null && (overrides == null || !overrides.ContainsKey(p.ParameterType))
                    ? p.DefaultValue
                    : Resolve(p.ParameterType, null, overrides))
                .ToArray();
            try
            {
                return constructor.Invoke(arguments);
            }
            catch (TargetInvocationException ex) when (ex.InnerException != null)
            {
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
                throw;
            }
        }
    }
}
