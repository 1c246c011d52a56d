// Stands in for Prism.Mvvm.ViewModelLocator (Prism.Forms) and Prism.Mvvm.ViewModelLocationProvider (Prism.Core),
// written from the app's calls: the AutowireViewModel attached property and the view → view model mapping.
using System;
using System.Collections.Generic;
using Xamarin.Forms;

namespace Prism.Mvvm
{
    /// <summary>
    /// Setting AutowireViewModel to true on any BindableObject (page, cell, grid) puts its view model into its BindingContext.
    /// </summary>
    public static class ViewModelLocator
    {
        public static readonly BindableProperty AutowireViewModelProperty =
            BindableProperty.CreateAttached("AutowireViewModel", typeof(bool), typeof(ViewModelLocator), false, propertyChanged: OnAutowireViewModelChanged);

        public static bool GetAutowireViewModel(BindableObject bindable)
        {
            return (bool)bindable.GetValue(AutowireViewModelProperty);
        }

        public static void SetAutowireViewModel(BindableObject bindable, bool value)
        {
            bindable.SetValue(AutowireViewModelProperty, value);
        }

        private static void OnAutowireViewModelChanged(BindableObject bindable, object oldValue, object newValue)
        {
            if ((bool)newValue)
            {
                ViewModelLocationProvider.AutoWireViewModelChanged(bindable, (view, viewModel) => ((BindableObject)view).BindingContext = viewModel);
            }
        }
    }

    /// <summary>
    /// Finds a view's view model type: an explicit mapping first, else the convention
    /// "X.Views.NamePage" → "X.ViewModels.NamePageViewModel" in the view's assembly ("...View" → "...ViewModel").
    /// The factory (set by PrismApplicationBase) builds it through the container.
    /// </summary>
    public static class ViewModelLocationProvider
    {
        private static readonly Dictionary<string, Type> _typeMappings = new Dictionary<string, Type>();
        private static Func<object, Type, object> _defaultViewModelFactory = (view, type) => Activator.CreateInstance(type);

        public static void SetDefaultViewModelFactory(Func<object, Type, object> viewModelFactory)
        {
            _defaultViewModelFactory = viewModelFactory;
        }

        public static void Register<TView, TViewModel>()
        {
            Register(typeof(TView).ToString(), typeof(TViewModel));
        }

        public static void Register(string viewTypeName, Type viewModelType)
        {
            lock (_typeMappings)
            {
                _typeMappings[viewTypeName] = viewModelType;
            }
        }

        public static void AutoWireViewModelChanged(object view, Action<object, object> setDataContextCallback)
        {
            var viewModelType = GetViewModelType(view.GetType());
            if (viewModelType == null)
            {
                // As in Prism, a view without a view model keeps its BindingContext.
                return;
            }
            setDataContextCallback(view, _defaultViewModelFactory(view, viewModelType));
        }

        private static Type GetViewModelType(Type viewType)
        {
            lock (_typeMappings)
            {
                if (_typeMappings.TryGetValue(viewType.ToString(), out var mapped))
                {
                    return mapped;
                }
            }
            var viewName = viewType.FullName.Replace(".Views.", ".ViewModels.");
            var suffix = viewName.EndsWith("View", StringComparison.Ordinal) ? "Model" : "ViewModel";
            return viewType.Assembly.GetType(viewName + suffix);
        }
    }
}
