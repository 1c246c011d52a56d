using One.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace One.Views
{
    /// <summary>
    /// The web content of one widget. The widget comes in through CurrentWidget, or as the item a
    /// carousel hands over as binding context; the page keeps its own view model either way.
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class WidgetWebViewPage : ContentView
    {
        public static readonly BindableProperty CurrentWidgetProperty = BindableProperty.Create(nameof(CurrentWidget), typeof(WidgetDto), typeof(WidgetWebViewPage), null, propertyChanged: OnCurrentWidgetChanged);

        public WidgetDto CurrentWidget
        {
            get { return (WidgetDto)GetValue(CurrentWidgetProperty); }
            set { SetValue(CurrentWidgetProperty, value); }
        }

        private WidgetWebViewPageViewModel _viewModel;

        public WidgetWebViewPage()
        {
            InitializeComponent();
            _viewModel = BindingContext as WidgetWebViewPageViewModel;
        }

        private static void OnCurrentWidgetChanged(BindableObject bindable, object oldValue, object newValue)
        {
            ((WidgetWebViewPage)bindable)._viewModel?.SetWidget(newValue as WidgetDto);
        }

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();
            if (BindingContext is WidgetDto widget && _viewModel != null)
            {
                BindingContext = _viewModel;
                CurrentWidget = widget;
            }
        }

        private void Handle_Navigating(object sender, WebNavigatingEventArgs e)
        {
            _viewModel?.OnNavigating();
        }

        private void Handle_Navigated(object sender, WebNavigatedEventArgs e)
        {
            _viewModel?.OnNavigated();
        }
    }
}
