/*
 * View model for the tabbed page that forwards its incoming navigation parameters to the tab
 * children. It does this by publishing them as an InitializeTabbedChildrenEvent on the shared
 * event aggregator.
 */
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Navigation;
using Prism.Services;
using Xamarin.Forms;

namespace One
{
    public class AppTabbedPageViewModel:BindableBase, INavigatingAware
    {
        IEventAggregator _eventAggregator;
        public AppTabbedPageViewModel(IEventAggregator eventAggregator)
        {
            _eventAggregator = eventAggregator;
        }

      
        public void OnNavigatingTo(INavigationParameters parameters)
        {
            // The "as" cast yields null when the parameters are not a NavigationParameters
            // instance, and subscribers then receive null.
            _eventAggregator.GetEvent<InitializeTabbedChildrenEvent>().Publish(parameters as NavigationParameters);
        }
    }
}
