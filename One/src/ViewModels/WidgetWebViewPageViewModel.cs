/*
 * Holds the widget shown in a web view and mirrors that view's loading state. The widget is
 * supplied through SetWidget, not through navigation parameters. OnNavigating and OnNavigated set
 * and clear the widget's own IsBusy flag and broadcast "WidgetNavigating" and "WidgetNavigated"
 * through MessagingCenter.
 */
using Prism.Mvvm;
using Prism.Navigation;
using Xamarin.Forms;
using Newtonsoft.Json;
using Mitaro3Toolkit;
using Prism.Events;
using Plugin.Connectivity;

namespace One.ViewModels
{
    public class WidgetWebViewPageViewModel : BindableBase, INavigationAware
    {
        public const string NAVPARAMKEY_WIDGET = "NAVPARAMKEY_WIDGET";
        /// <summary>
        /// Starts at -1 until something assigns a height.
        /// </summary>
        private double _webViewHeight = -1;

        public double WebViewHeight
        {
            get => _webViewHeight;
            set
            {
                if (_webViewHeight == value)
                    return;
                SetProperty(ref _webViewHeight, value);
            }
        }
        private WidgetDto _currentWidget;

        private IEventAggregator _eventAggregator;

        public WidgetDto CurrentWidget
        {
            get => _currentWidget;
            set
            {
                if (Equals(_currentWidget, value))
                    return;
                SetProperty(ref _currentWidget, value);
            }
        }

        public WidgetWebViewPageViewModel(IEventAggregator eventAggregator)
        {
            _eventAggregator = eventAggregator;
        }

        /// <summary>
        /// Must be called before the loading callbacks, which do nothing while no widget is set.
        /// </summary>
        public void SetWidget(WidgetDto widgetDto)
        {
            CurrentWidget = widgetDto;
        }

        /// <summary>
        /// Sends "WidgetNavigating" and sets the widget's IsBusy only when a widget is set.
        /// </summary>
        public void OnNavigating()
        {
            if (CurrentWidget != null)
            {
                MessagingCenter.Send<WidgetWebViewPageViewModel>(this, "WidgetNavigating");
                CurrentWidget.IsBusy = true;
            }
        }
        
        /// <summary>
        /// Sends "WidgetNavigated" and clears the widget's IsBusy only when a widget is set.
        /// </summary>
        public void OnNavigated()
        {
            if (CurrentWidget != null)
            {
                MessagingCenter.Send<WidgetWebViewPageViewModel>(this, "WidgetNavigated");
                CurrentWidget.IsBusy = false;
            }
        }

        public void OnNavigatedFrom(INavigationParameters parameters)
        {
        }

        public void OnNavigatedTo(INavigationParameters parameters)
        {
        }

        public void OnNavigatingTo(INavigationParameters parameters)
        {
        }
    }
}
