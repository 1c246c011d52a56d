/*
 * Exposes the shared widget list and the current widget, both held by singleton managers, to a
 * carousel, and keeps Position at the current widget's index. A "WidgetUsed" message from
 * WidgetWebView records the current widget in the usage manager's list. SetPosition and
 * OnAppearing both move Position to that widget's index.
 */
using System;
using System.Collections.ObjectModel;
using Prism.Mvvm;
using Prism.Navigation;
using Xamarin.Forms;
using System.Xml.Serialization;
using Mitaro3Toolkit;
using System.Net.Http;
using System.Linq;

namespace One.ViewModels
{
    public class WidgetsCarouselPageViewModel: BindableBase, INavigationAware, IPageNavigationAware
    {
        private int _position;

        /// <summary>
        /// The first widget in the shared list, or null when the list is empty.
        /// </summary>
        public WidgetDto TestWidget => WidgetList.FirstOrDefault();
        public WidgetDto CurrentWidget => CurrentWidgetManager.Instance.CurrentWidget;
        public ObservableCollection<WidgetDto> WidgetList => WidgetListManager.Instance.WidgetList;
        public int Position
        {
            get => _position;
            set
            {
                if (_position == value)
                    return;
                SetProperty(ref _position, value);
            }
        }

        /// <summary>
        /// Reads the title from the current widget as held by the manager.
        /// </summary>
        public string CurrentTitle => CurrentWidget.information.title;
        
        public WidgetsCarouselPageViewModel()
        {
            MessagingCenter.Subscribe<WidgetWebView>(this, "WidgetUsed", (sender) =>
            {
                // The Contains check keeps each widget in the usage list at most once.
                if (!WidgetUsageManager.Instance.WidgetList.Contains(CurrentWidget))
                {
                    WidgetUsageManager.Instance.WidgetList.Add(CurrentWidget);
                }
            });
        }

        public void SetPosition()
        {
            if (CurrentWidget != null)
            {
                // IndexOf gives -1 when the current widget is not in the list, so Position then
                // becomes -1.
                Position = WidgetList.IndexOf(CurrentWidget);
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

        public void OnAppearing()
        {
            // Same as SetPosition, run each time the page appears so the carousel lands on the
            // current widget.
            if (CurrentWidgetManager.Instance.CurrentWidget != null)
            {
                Position = WidgetList.IndexOf(CurrentWidget);
            }
        }

        public void OnDisappearing()
        {
        }
    }
}
