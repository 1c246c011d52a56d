// Stands in for Prism.PrismApplicationBase (Prism.Forms), written from the app's calls: the start-up order
// (container, Prism's services, the app's and the platform's registrations, OnInitialized), run from the constructor.
using System;
using System.Collections.Generic;
using Prism.Events;
using Prism.Ioc;
using Prism.Mvvm;
using Prism.Navigation;
using Prism.Services;
using Xamarin.Forms;

namespace Prism
{
    public abstract class PrismApplicationBase : Application
    {
        private readonly IPlatformInitializer _platformInitializer;
        private readonly Container _container = new Container();

        /// <summary>
        /// The container, for resolving the app's services from outside (e.g. a DependencyService wrapper).
        /// </summary>
        public IContainerProvider Container => _container;

        /// <summary>
        /// The application's navigation service: relative names are pushed from MainPage, the first one becomes MainPage.
        /// </summary>
        protected INavigationService NavigationService { get; set; }

        protected PrismApplicationBase(IPlatformInitializer platformInitializer = null)
        {
            _platformInitializer = platformInitializer;
            InitializeInternal();
        }

        private void InitializeInternal()
        {
            ViewModelLocationProvider.SetDefaultViewModelFactory(ResolveViewModel);
            RegisterRequiredTypes();
            RegisterTypes(_container);
            _platformInitializer?.RegisterTypes(_container);
            NavigationService = new PageNavigationService(this, _container, null);
            OnInitialized();
        }

        /// <summary>
        /// Prism's own services; a registration of the app for the same type replaces the one made here.
        /// Prism's default logger is left out: the app registers its own ILoggerFacade.
        /// </summary>
        private void RegisterRequiredTypes()
        {
            _container.RegisterSingleton(typeof(IEventAggregator), typeof(EventAggregator));
            _container.RegisterFactory(typeof(IPageDialogService), c => new PageDialogService(this), true);
            _container.RegisterFactory(typeof(INavigationService), c => new PageNavigationService(this, c, null), false);
        }

        /// <summary>
        /// A view model gets a navigation service that belongs to its view.
        /// </summary>
        private object ResolveViewModel(object view, Type viewModelType)
        {
            var overrides = new Dictionary<Type, object>();
            if (view is Element element)
            {
                overrides[typeof(INavigationService)] = new PageNavigationService(this, _container, element);
            }
            return _container.Resolve(viewModelType, null, overrides);
        }

        protected abstract void RegisterTypes(IContainerRegistry containerRegistry);

        protected abstract void OnInitialized();
    }
}
