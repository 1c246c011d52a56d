/*
 * Builds the chat page's visual tree in code, with every binding resolved against a view model
 * that ViewModelLocator attaches automatically. A header view sits in the top grid row. The chats
 * list, the tours list and a busy indicator all share the second row, so bindings to IsFilterChats
 * and IsFilterTouren decide which list shows, and the indicator overlays both. Both lists write
 * their selection into the same SelectedChatListItem property. Small helpers build the list
 * headers and icons, translate text keys, and look up colors in page resources first and then in
 * application resources.
 */
using System;
using System.Collections.ObjectModel;
using Mitaro3Toolkit;
using Prism.Mvvm;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration;
using Xamarin.Forms.Xaml;

namespace One.Views
{
    public partial class ChatsPhonePage : ContentPage
    {
        private ChatsPhonePage chatsPhonePage;
        private ListView listViewChats;
        private ListView listViewTouren;

        /// <summary>
        /// Replaces the page's Resources with a dictionary holding only the converter, so every
        /// color lookup below falls through to the application resources.
        /// </summary>
        private void InitializeComponent()
        {
            chatsPhonePage = this;

            Resources = new ResourceDictionary
            {
                { "ListContextActionConverter", new ListContextActionConverter() }
            };
            Xamarin.Forms.PlatformConfiguration.iOSSpecific.Page.SetUseSafeArea(On<iOS>(), true);
            ViewModelLocator.SetAutowireViewModel(this, true);
            BackgroundColor = GetResource<Color>("windowBackgroundColor");
            this.SetBinding(IsBusyProperty, "IsBusy");

            var mainGrid = new Grid { RowSpacing = 0 };
            mainGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
            mainGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            mainGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Star });

            var headerView = new OnePageHeaderView { LeftButtonImage = "none" };
            Grid.SetRow(headerView, 0);
            Grid.SetColumn(headerView, 0);
            headerView.SetValue(OnePageHeaderView.IsBottomLineVisibleProperty, true);
            headerView.SetBinding(OnePageHeaderView.IsSearchBarVisibleProperty, "IsSearchBarVisible", BindingMode.TwoWay);
            headerView.SetBinding(OnePageHeaderView.OnePageHeaderTitleProperty, "Title");
            headerView.SetBinding(OnePageHeaderView.SearchTextEnteredCommandProperty, "OnSearchTextEnterCommand");
            var rightIcons = (Collection<IconView>)headerView.GetValue(OnePageHeaderView.RightIconViewCollectionProperty);
            rightIcons.Add(CreateHeaderIcon("BindingContext.OnSearchClickedCommand", "ic_search.png"));
            rightIcons.Add(CreateHeaderIcon("BindingContext.AddGroupCommand", "ic_add.png"));
            mainGrid.Children.Add(headerView);

            listViewChats = new ListView(ListViewCachingStrategy.RecycleElement)
            {
                BackgroundColor = GetResource<Color>("listBackgroundColor"),
                IsPullToRefreshEnabled = false,
                SeparatorColor = GetResource<Color>("listSeparatorColor"),
                RowHeight = PlatformRowHeight()
            };
            Grid.SetRow(listViewChats, 1);
            Grid.SetColumn(listViewChats, 0);
            listViewChats.SetBinding(IsVisibleProperty, "IsFilterChats");
            listViewChats.ItemTapped += Handle_ItemTapped;
            listViewChats.SetBinding(ListView.ItemsSourceProperty, "Chats", BindingMode.TwoWay);
            listViewChats.SetBinding(ListView.SelectedItemProperty, "SelectedChatListItem", BindingMode.TwoWay);
            listViewChats.Header = CreateChatsHeader();
            listViewChats.ItemTemplate = new DataTemplate(new ChatItemTemplate { root = this }.LoadDataTemplate);
            mainGrid.Children.Add(listViewChats);

            listViewTouren = new ListView(ListViewCachingStrategy.RecycleElement)
            {
                BackgroundColor = Color.Transparent,
                GroupDisplayBinding = new Binding("formattedTitle"),
                IsGroupingEnabled = true,
                IsPullToRefreshEnabled = false,
                SeparatorColor = GetResource<Color>("listSeparatorColor"),
                VerticalOptions = LayoutOptions.FillAndExpand,
                RowHeight = PlatformRowHeight()
            };
            Grid.SetRow(listViewTouren, 1);
            Grid.SetColumn(listViewTouren, 0);
            listViewTouren.SetBinding(IsVisibleProperty, "IsFilterTouren");
            listViewTouren.ItemTapped += Handle_TourTapped;
            listViewTouren.SetBinding(ListView.ItemsSourceProperty, "ExpandedTours", BindingMode.OneWay);
            listViewTouren.SetBinding(ListView.SelectedItemProperty, "SelectedChatListItem", BindingMode.TwoWay);
            listViewTouren.Header = CreateToursHeader();
            listViewTouren.ItemTemplate = new DataTemplate(new TourItemTemplate { root = this }.LoadDataTemplate);
            listViewTouren.GroupHeaderTemplate = CreateGroupHeaderTemplate();
            mainGrid.Children.Add(listViewTouren);

            var busyIndicator = new ActivityIndicator
            {
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center
            };
            Grid.SetRow(busyIndicator, 1);
            Grid.SetColumn(busyIndicator, 0);
            busyIndicator.SetBinding(ActivityIndicator.IsRunningProperty, "IsBusy");
            mainGrid.Children.Add(busyIndicator);

            Content = mainGrid;
        }

        /// <summary>
        /// The title sits in row 0, column 0. Both info labels share row 1 across all three
        /// columns, so their own visibility bindings choose which message shows. The tour filter
        /// icon goes in column 2 and appears only when HasUebergabebuch is true.
        /// </summary>
        private Grid CreateChatsHeader()
        {
            var grid = new Grid
            {
                Padding = new Thickness(10, 20, 10, 0),
                ColumnSpacing = 30,
                RowSpacing = 0
            };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            grid.Children.Add(CreateHeaderTitle("chats"), 0, 0);
            // CreateInfoLabel sets the row and column span itself, so these labels are added
            // without coordinates.
            grid.Children.Add(CreateInfoLabel("IsDataNotAvailable", "keine_daten_vorhanden"));
            grid.Children.Add(CreateInfoLabel("IsNoResults", "no_results"));

            var tourFilterIcon = CreateFilterIcon("ic_car.png", Handle_Filter_Tour_Tapped);
            tourFilterIcon.SetBinding(IsVisibleProperty, "HasUebergabebuch");
            grid.Children.Add(tourFilterIcon, 2, 0);

            return grid;
        }

        /// <summary>
        /// Mirrors the chats header but with one row and its own background, and puts the chat
        /// filter icon in column 2 to switch back to the chats list.
        /// </summary>
        private Grid CreateToursHeader()
        {
            var grid = new Grid
            {
                Padding = new Thickness(10, 30, 10, 0),
                BackgroundColor = GetResource<Color>("listBackgroundColor"),
                ColumnSpacing = 30,
                RowSpacing = 0
            };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            grid.Children.Add(CreateHeaderTitle("touren"), 0, 0);
            grid.Children.Add(CreateFilterIcon("ic_message.png", Handle_Filter_Chat_Tapped), 2, 0);

            return grid;
        }

        private IconView CreateHeaderIcon(string commandPath, string source)
        {
            var icon = new IconView();
            // The binding source is the page itself, so the path reaches the command through the
            // page's BindingContext, whatever context the header view gives the icon.
            icon.SetBinding(IconView.CommandProperty, new Binding(commandPath, source: this));
            icon.SetValue(IconView.SourceProperty, source);
            return icon;
        }

        private Label CreateHeaderTitle(string textKey)
        {
            return new Label
            {
                FontSize = 26,
                Text = Translate(textKey),
                TextColor = GetResource<Color>("headerFontColor"),
                VerticalOptions = LayoutOptions.Center
            };
        }

        private static Label CreateInfoLabel(string visibilityPath, string textKey)
        {
            var label = new Label
            {
                Margin = new Thickness(5),
                HorizontalOptions = LayoutOptions.Center,
                Text = Translate(textKey)
            };
            Grid.SetRow(label, 1);
            Grid.SetColumnSpan(label, 3);
            label.SetBinding(IsVisibleProperty, visibilityPath);
            return label;
        }

        private IconView CreateFilterIcon(string source, EventHandler tapped)
        {
            var icon = new IconView
            {
                Margin = new Thickness(0, 0, 10, 0),
                Foreground = GetResource<Color>("headerClickableColor"),
                HeightRequest = 30,
                WidthRequest = 30,
                VerticalOptions = LayoutOptions.Center
            };
            icon.SetValue(IconView.SourceProperty, source);
            var tapGesture = new TapGestureRecognizer { NumberOfTapsRequired = 1 };
            tapGesture.Tapped += tapped;
            icon.GestureRecognizers.Add(tapGesture);
            return icon;
        }

        /// <summary>
        /// Returns the row height in device units: 75 on iOS, 72 on Android and 0 on any other
        /// platform.
        /// </summary>
        private static int PlatformRowHeight()
        {
            switch (Device.RuntimePlatform)
            {
                case Device.iOS:
                    return 75;
                case Device.Android:
                    return 72;
                default:
                    return 0;
            }
        }

        private static string Translate(string key)
        {
            return (string)new TranslateExtension { Text = key }.ProvideValue(null);
        }

        /// <summary>
        /// Checks the page resources first. On a miss it indexes the application dictionary, which
        /// throws for an absent key, and the cast throws if the value is not a T.
        /// </summary>
        private T GetResource<T>(string key)
        {
            if (Resources != null && Resources.TryGetValue(key, out var value))
            {
                return (T)value;
            }
            return (T)Application.Current.Resources[key];
        }
    }
}
