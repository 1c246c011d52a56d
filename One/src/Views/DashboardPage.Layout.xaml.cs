/*
 * Builds the dashboard's visual tree in code: a scrolling grid holding a header, a per-platform
 * widget carousel, and a notification list with a load-more footer. Everything binds by name to
 * the autowired view model.
 */
using System.Collections.Generic;
using CarouselView.FormsPlugin.Abstractions;
using Xamarin.Forms;

namespace One.Views
{
    public partial class DashboardPage : Mitaro3Toolkit.Base.BaseContentPage
    {
        private Grid mainGrid;
        private Mitaro3Toolkit.IconView toggleIconView;
        private StackLayout stackLayoutDashboard;
        private StackLayout stackLayoutWidget;
        private Xamarin.Forms.CarouselView carouselViewWidget;
        private Label labelBenachrichtigungen;
        private Button buttonBenachrichtigungen;
        private Mitaro3Toolkit.NoScrollListView listViewBenachrichtigungen;
        private ActivityIndicator activityIndicator;
        private ActivityIndicator activityIndicatorNotifications;
        private DashboardPage dashboardPage;

        void InitializeComponent()
        {
            var rootGrid = new Grid();
            var scrollViewMain = new ScrollView();
            mainGrid = new Grid();
            toggleIconView = new Mitaro3Toolkit.IconView();
            stackLayoutDashboard = new StackLayout();
            stackLayoutWidget = new StackLayout();
            carouselViewWidget = new Xamarin.Forms.CarouselView();
            labelBenachrichtigungen = new Label();
            buttonBenachrichtigungen = new Button();
            listViewBenachrichtigungen = new Mitaro3Toolkit.NoScrollListView();
            activityIndicator = new ActivityIndicator();
            activityIndicatorNotifications = new ActivityIndicator();
            dashboardPage = this;

            var nameScope = Xamarin.Forms.Internals.NameScope.GetNameScope(this) ?? new Xamarin.Forms.Internals.NameScope();
            Xamarin.Forms.Internals.NameScope.SetNameScope(this, nameScope);
            RegisterElementName(nameScope, "dashboardPage", this);
            RegisterElementName(nameScope, "mainGrid", mainGrid);
            RegisterElementName(nameScope, "toggleIconView", toggleIconView);
            RegisterElementName(nameScope, "stackLayoutDashboard", stackLayoutDashboard);
            RegisterElementName(nameScope, "stackLayoutWidget", stackLayoutWidget);
            RegisterElementName(nameScope, "carouselViewWidget", carouselViewWidget);
            RegisterElementName(nameScope, "labelBenachrichtigungen", labelBenachrichtigungen);
            RegisterElementName(nameScope, "buttonBenachrichtigungen", buttonBenachrichtigungen);
            RegisterElementName(nameScope, "listViewBenachrichtigungen", listViewBenachrichtigungen);
            RegisterElementName(nameScope, "activityIndicator", activityIndicator);
            RegisterElementName(nameScope, "activityIndicatorNotifications", activityIndicatorNotifications);

            SetValue(Xamarin.Forms.PlatformConfiguration.iOSSpecific.Page.UseSafeAreaProperty, true);
            Prism.Mvvm.ViewModelLocator.SetAutowireViewModel(this, true);
            BackgroundColor = (Color)FindStaticResource("windowBackgroundColor");

            rootGrid.BackgroundColor = (Color)FindStaticResource("windowBackgroundColor");

            mainGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            mainGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            mainGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            mainGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            mainGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            mainGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
            mainGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var headerView = new OnePageHeaderView();
            headerView.SetValue(Grid.RowProperty, 0);
            headerView.SetValue(Grid.ColumnSpanProperty, 2);
            headerView.Margin = new Thickness(0, 10, 0, 0);
            headerView.SetValue(OnePageHeaderView.IsBottomLineVisibleProperty, false);
            headerView.SetBinding(OnePageHeaderView.LeftButtonCommandProperty, "OnImageClickedCommand");
            var searchIconView = new Mitaro3Toolkit.IconView();
            searchIconView.SetBinding(Mitaro3Toolkit.IconView.CommandProperty, new Binding("BindingContext.OnSearchClickedCommand", source: this));
            searchIconView.SetValue(Mitaro3Toolkit.IconView.SourceProperty, "ic_search.png");
            ((System.Collections.ObjectModel.Collection<Mitaro3Toolkit.IconView>)headerView.GetValue(OnePageHeaderView.RightIconViewCollectionProperty)).Add(searchIconView);
            mainGrid.Children.Add(headerView);

            var labelWidgets = new Label();
            labelWidgets.SetValue(Grid.RowProperty, 1);
            labelWidgets.SetValue(Grid.ColumnProperty, 0);
            labelWidgets.Margin = new Thickness(10, 20, 10, -5);
            labelWidgets.FontSize = 26;
            labelWidgets.HorizontalOptions = LayoutOptions.Start;
            labelWidgets.Text = (string)new TranslateExtension { Text = "meine_widgets" }.ProvideValue(null);
            labelWidgets.TextColor = (Color)FindStaticResource("headerFontColor");
            mainGrid.Children.Add(labelWidgets);

            toggleIconView.SetValue(Grid.RowProperty, 1);
            toggleIconView.SetValue(Grid.ColumnProperty, 1);
            toggleIconView.Margin = new Thickness(10, 20, 10, -5);
            toggleIconView.SetValue(Mitaro3Toolkit.IconView.ForegroundProperty, Color.Black);
            toggleIconView.HorizontalOptions = LayoutOptions.EndAndExpand;
            toggleIconView.SetBinding(VisualElement.IsVisibleProperty, "IsWidgetsFound");
            toggleIconView.Opacity = 0.7;
            toggleIconView.SetValue(Mitaro3Toolkit.IconView.SourceProperty, "ic_carouselview.png");
            var tapGestureRecognizer = new TapGestureRecognizer { NumberOfTapsRequired = 1 };
            tapGestureRecognizer.Tapped += Handle_IconViewTapped;
            toggleIconView.GestureRecognizers.Add(tapGestureRecognizer);
            mainGrid.Children.Add(toggleIconView);

            stackLayoutDashboard.SetValue(Grid.RowProperty, 2);
            stackLayoutDashboard.SetValue(Grid.ColumnSpanProperty, 2);
            stackLayoutDashboard.SetBinding(VisualElement.IsVisibleProperty, "IsWidgetsFound");

            var carouselOnPlatform = new OnPlatform<View>();

            var iosOn = new On { Platform = new List<string> { Device.iOS } };
            var iosCarousel = new CarouselViewControl();
            iosCarousel.SetBinding(VisualElement.HeightRequestProperty, "CarouselViewHeight");
            iosCarousel.HorizontalOptions = LayoutOptions.FillAndExpand;
            iosCarousel.SetBinding(CarouselViewControl.ItemsSourceProperty, "WidgetCarouselSource");
            iosCarousel.SetValue(CarouselViewControl.OrientationProperty, CarouselViewOrientation.Horizontal);
            iosCarousel.SetBinding(CarouselViewControl.PositionProperty, new Binding("PositionDashboard", BindingMode.TwoWay));
            iosCarousel.SetValue(CarouselViewControl.ShowIndicatorsProperty, false);
            iosCarousel.VerticalOptions = LayoutOptions.FillAndExpand;
            var iosTemplate = CreateWidgetContainerTemplate();
            iosCarousel.SetValue(CarouselViewControl.ItemTemplateProperty, iosTemplate);
            iosOn.Value = iosCarousel;
            carouselOnPlatform.Platforms.Add(iosOn);

            var androidOn = new On { Platform = new List<string> { Device.Android } };
            var androidCarousel = new Xamarin.Forms.CarouselView();
            androidCarousel.SetBinding(VisualElement.HeightRequestProperty, "CarouselViewHeight");
            androidCarousel.HorizontalOptions = LayoutOptions.FillAndExpand;
            androidCarousel.HorizontalScrollBarVisibility = ScrollBarVisibility.Never;
            androidCarousel.IsBounceEnabled = false;
            androidCarousel.IsScrollAnimated = false;
            androidCarousel.SetBinding(ItemsView.ItemsSourceProperty, "WidgetCarouselSource");
            androidCarousel.SetBinding(Xamarin.Forms.CarouselView.PositionProperty, new Binding("PositionDashboard", BindingMode.TwoWay));
            androidCarousel.VerticalOptions = LayoutOptions.FillAndExpand;
            androidCarousel.VerticalScrollBarVisibility = ScrollBarVisibility.Never;
            var androidTemplate = CreateWidgetContainerTemplate();
            androidCarousel.ItemTemplate = androidTemplate;
            androidOn.Value = androidCarousel;
            carouselOnPlatform.Platforms.Add(androidOn);

            stackLayoutDashboard.Children.Add((View)carouselOnPlatform);

            var scrollViewIndicators = new ScrollView();
            scrollViewIndicators.Margin = new Thickness(0, 0, 0, 10);
            scrollViewIndicators.Orientation = ScrollOrientation.Horizontal;
            var carouselIndicators = new Mitaro3Toolkit.CarouselIndicators();
            carouselIndicators.SetValue(Mitaro3Toolkit.CarouselIndicators.IndicatorHeightProperty, 10.0);
            carouselIndicators.SetValue(Mitaro3Toolkit.CarouselIndicators.IndicatorWidthProperty, 10.0);
            carouselIndicators.SetBinding(Mitaro3Toolkit.CarouselIndicators.ItemsSourceProperty, "WidgetCarouselSource");
            carouselIndicators.SetBinding(Mitaro3Toolkit.CarouselIndicators.PositionProperty, new Binding("PositionDashboard", BindingMode.TwoWay));
            carouselIndicators.SetValue(Mitaro3Toolkit.CarouselIndicators.SelectedIndicatorProperty, "circle_blue.png");
            carouselIndicators.SetValue(Mitaro3Toolkit.CarouselIndicators.UnselectedIndicatorProperty, "circle_blue_outline.png");
            scrollViewIndicators.Content = carouselIndicators;
            stackLayoutDashboard.Children.Add(scrollViewIndicators);
            mainGrid.Children.Add(stackLayoutDashboard);

            var labelNoWidgets = new Label();
            labelNoWidgets.SetValue(Grid.RowProperty, 2);
            labelNoWidgets.SetValue(Grid.ColumnSpanProperty, 2);
            labelNoWidgets.Margin = new Thickness(10);
            labelNoWidgets.HorizontalOptions = LayoutOptions.Center;
            labelNoWidgets.SetBinding(VisualElement.IsVisibleProperty, "IsNoWidgetsFound");
            labelNoWidgets.Text = (string)new TranslateExtension { Text = "keine_widgets" }.ProvideValue(null);
            mainGrid.Children.Add(labelNoWidgets);

            stackLayoutWidget.SetValue(Grid.RowProperty, 2);
            stackLayoutWidget.SetValue(Grid.ColumnSpanProperty, 2);
            stackLayoutWidget.HeightRequest = 446;
            stackLayoutWidget.HorizontalOptions = LayoutOptions.CenterAndExpand;
            stackLayoutWidget.VerticalOptions = LayoutOptions.Center;
            carouselViewWidget.Margin = new Thickness(2);
            carouselViewWidget.HorizontalOptions = LayoutOptions.Center;
            carouselViewWidget.SetBinding(ItemsView.ItemsSourceProperty, "WidgetList");
            carouselViewWidget.SetBinding(Xamarin.Forms.CarouselView.PositionProperty, new Binding("PositionWidget", BindingMode.TwoWay));
            carouselViewWidget.VerticalOptions = LayoutOptions.Center;
            var widgetTemplate = CreateWidgetWebViewTemplate();
            carouselViewWidget.ItemTemplate = widgetTemplate;
            stackLayoutWidget.Children.Add(carouselViewWidget);
            mainGrid.Children.Add(stackLayoutWidget);

            labelBenachrichtigungen.SetValue(Grid.RowProperty, 3);
            labelBenachrichtigungen.SetValue(Grid.ColumnProperty, 0);
            labelBenachrichtigungen.Margin = new Thickness(1, 5);
            labelBenachrichtigungen.FontSize = 24;
            labelBenachrichtigungen.IsVisible = false;
            labelBenachrichtigungen.Text = (string)new TranslateExtension { Text = "benachrichtigungen" }.ProvideValue(null);
            labelBenachrichtigungen.TextColor = (Color)FindStaticResource("headerFontColor");
            mainGrid.Children.Add(labelBenachrichtigungen);

            buttonBenachrichtigungen.SetValue(Grid.RowProperty, 3);
            buttonBenachrichtigungen.SetValue(Grid.ColumnProperty, 1);
            buttonBenachrichtigungen.SetBinding(Button.CommandProperty, "LoeschenCommand");
            buttonBenachrichtigungen.IsVisible = false;
            buttonBenachrichtigungen.Style = (Style)FindStaticResource("buttonStyle");
            buttonBenachrichtigungen.Text = (string)new TranslateExtension { Text = "alle_loeschen" }.ProvideValue(null);
            buttonBenachrichtigungen.WidthRequest = (double)new OnPlatform<double> { Android = 118, iOS = 110 };
            buttonBenachrichtigungen.Margin = (Thickness)new OnPlatform<Thickness> { Android = new Thickness(0, 5, 2, 5), iOS = new Thickness(0, 5, 10, 5) };
            mainGrid.Children.Add(buttonBenachrichtigungen);

            listViewBenachrichtigungen.SetValue(Grid.RowProperty, 4);
            listViewBenachrichtigungen.SetValue(Grid.ColumnSpanProperty, 2);
            listViewBenachrichtigungen.BackgroundColor = (Color)FindStaticResource("listBackgroundColor");
            listViewBenachrichtigungen.SetBinding(VisualElement.HeightRequestProperty, "ListViewHeight");
            listViewBenachrichtigungen.IsVisible = false;
            listViewBenachrichtigungen.ItemTapped += Handle_NotificationTapped;
            listViewBenachrichtigungen.SetBinding(ListView.ItemsSourceProperty, "DisplayedNotificationList");
            listViewBenachrichtigungen.SetBinding(ListView.RowHeightProperty, "RowHeight");
            listViewBenachrichtigungen.SeparatorColor = (Color)FindStaticResource("listSeparatorColor");

            var buttonMehrladen = new Button();
            buttonMehrladen.SetBinding(Button.CommandProperty, "LoadMoreCommand");
            buttonMehrladen.HorizontalOptions = LayoutOptions.Center;
            buttonMehrladen.SetBinding(VisualElement.IsVisibleProperty, "CanLoadMoreNotifications");
            buttonMehrladen.Style = (Style)FindStaticResource("buttonStyle");
            buttonMehrladen.Text = (string)new TranslateExtension { Text = "mehr_laden" }.ProvideValue(null);
            buttonMehrladen.WidthRequest = (double)new OnPlatform<double> { Android = 118, iOS = 110 };
            buttonMehrladen.Margin = (Thickness)new OnPlatform<Thickness> { Android = new Thickness(0, 5, 2, 5), iOS = new Thickness(0, 5, 10, 5) };
            listViewBenachrichtigungen.Footer = buttonMehrladen;

            var notificationTemplate = new DataTemplate(CreateNotificationCell);
            listViewBenachrichtigungen.ItemTemplate = notificationTemplate;
            mainGrid.Children.Add(listViewBenachrichtigungen);

            var labelNoNotifications = new Label();
            labelNoNotifications.SetValue(Grid.RowProperty, 4);
            labelNoNotifications.SetValue(Grid.ColumnSpanProperty, 2);
            labelNoNotifications.Margin = new Thickness(10);
            labelNoNotifications.HorizontalOptions = LayoutOptions.Center;
            labelNoNotifications.SetBinding(VisualElement.IsVisibleProperty, "IsNoNotificationsFound");
            labelNoNotifications.Text = (string)new TranslateExtension { Text = "keine_notifications" }.ProvideValue(null);
            mainGrid.Children.Add(labelNoNotifications);

            activityIndicator.SetValue(Grid.RowProperty, 2);
            activityIndicator.SetValue(Grid.ColumnSpanProperty, 2);
            activityIndicator.HorizontalOptions = LayoutOptions.Center;
            activityIndicator.SetBinding(ActivityIndicator.IsRunningProperty, "IsBusy");
            activityIndicator.VerticalOptions = LayoutOptions.Center;
            mainGrid.Children.Add(activityIndicator);

            activityIndicatorNotifications.SetValue(Grid.RowProperty, 4);
            activityIndicatorNotifications.SetValue(Grid.ColumnSpanProperty, 2);
            activityIndicatorNotifications.HorizontalOptions = LayoutOptions.Center;
            activityIndicatorNotifications.SetBinding(ActivityIndicator.IsRunningProperty, "IsBusyNotifications");
            activityIndicatorNotifications.VerticalOptions = LayoutOptions.Center;
            mainGrid.Children.Add(activityIndicatorNotifications);

            scrollViewMain.Content = mainGrid;
            rootGrid.Children.Add(scrollViewMain);
            Content = rootGrid;
        }

        static void RegisterElementName(Xamarin.Forms.Internals.INameScope nameScope, string name, Element element)
        {
            nameScope.RegisterName(name, element);
            // An existing StyleId is kept; only unset ones take the registered name.
            if (element.StyleId == null)
                element.StyleId = name;
        }

        object FindStaticResource(string key)
        {
            // Page-level resources win over application-wide ones with the same key.
            if (Resources != null && Resources.TryGetValue(key, out var value))
                return value;
            return Application.Current.Resources[key];
        }
    }
}
