/*
 * Builds, in code, the list cell that shows one notification on the dashboard: a round cached
 * image on the left and, to its right, a header row with the bound Head and FormattedDate texts
 * above a bound Body text of at most two lines. The cell gets its own name scope holding the outer
 * grid, plus a context menu item that passes the row's bound item to Handle_ContextAction_Clicked.
 * Styles, colors and fonts come from FindResource, which checks the page's resources before the
 * application's. Sizes that differ between Android and iOS come from OnPlatformValue.
 */
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Xaml;

using Mitaro3Toolkit;
using Mitaro3Toolkit.Base;

using FFImageLoading.Forms;
using FFImageLoading.Transformations;


namespace One.Views {
    public partial class DashboardPage : BaseContentPage {

        private ViewCell CreateNotificationCell() {
            var cell = new ViewCell();
            var nameScope = new NameScope();
            NameScope.SetNameScope(cell, nameScope);

            var deleteItem = new MenuItem();
            deleteItem.Clicked += Handle_ContextAction_Clicked;
            // Binding to "." makes the command parameter the cell's binding context, so the click
            // handler receives the item of the row that was acted on.
            deleteItem.SetBinding(MenuItem.CommandParameterProperty, ".");
            // The translate extension is called with no service provider and its result is cast to
            // string for the menu text.
            deleteItem.Text = (string)new TranslateExtension { Text = "loeschen" }.ProvideValue(null);
            cell.ContextActions.Add(deleteItem);

            var gridViewCellChat = new Grid {
                Padding = new Thickness(0d, 10d, 10d, 0d),
                ColumnSpacing = 0d,
                RowSpacing = 0d
            };
            ((INameScope)nameScope).RegisterName("gridViewCellChat", gridViewCellChat);
            // A StyleId that is already set is kept; only an unset one gets the registered name.
            if (gridViewCellChat.StyleId == null) {
                gridViewCellChat.StyleId = "gridViewCellChat";
            }
            // Gives 72 on Android and 75 on iOS. On any other platform OnPlatformValue returns 0,
            // so this column gets zero width.
            gridViewCellChat.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(OnPlatformValue(72d, 75d)) });
            gridViewCellChat.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
            gridViewCellChat.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            var image = new CachedImage();
            Grid.SetRow(image, 0);
            Grid.SetColumn(image, 0);
            image.Margin = new Thickness(0d, 0d, 0d, 0d);
            image.SetBinding(CachedImage.ErrorPlaceholderProperty, "ErrorImage");
            image.HorizontalOptions = LayoutOptions.Center;
            image.LoadingPlaceholder = ImageSource.FromFile("ic_notification_placeholder.png");
            image.SetBinding(CachedImage.SourceProperty, "Image");
            image.VerticalOptions = LayoutOptions.Center;
            // The circle crop plus equal height and width below (52 or 55) gives a round image
            // that fits inside the 72 or 75 wide first column.
            image.Transformations.Add(new CircleTransformation());
            image.HeightRequest = OnPlatformValue(52d, 55d);
            image.WidthRequest = OnPlatformValue(52d, 55d);
            gridViewCellChat.Children.Add(image);

            var contentGrid = new Grid {
                ColumnSpacing = 0d,
                RowSpacing = 0d
            };
            Grid.SetRow(contentGrid, 0);
            Grid.SetColumn(contentGrid, 1);
            contentGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            contentGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            contentGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });

            var headerGrid = new Grid {
                ColumnSpacing = 0d,
                RowSpacing = 0d
            };
            Grid.SetRow(headerGrid, 0);
            Grid.SetColumn(headerGrid, 0);
            // Header row: the title fills the star column and the date takes only the width it
            // needs on the right.
            headerGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Star });
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var headLabel = new Label();
            Grid.SetRow(headLabel, 0);
            Grid.SetColumn(headLabel, 0);
            headLabel.LineBreakMode = LineBreakMode.TailTruncation;
            // A missing key gives a null Style, which the cast allows. Color and Font are structs,
            // so their keys must exist, because a null result cannot be unboxed.
            headLabel.Style = (Style)FindResource("listLabelStyle");
            headLabel.SetBinding(Label.TextProperty, "Head");
            // A locally set TextColor takes precedence over any color the style sets.
            headLabel.TextColor = (Color)FindResource("listFontColor");
            headerGrid.Children.Add(headLabel);

            var dateLabel = new Label();
            Grid.SetRow(dateLabel, 0);
            Grid.SetColumn(dateLabel, 1);
            dateLabel.Margin = new Thickness(0d, 0d, 0d, 0d);
            dateLabel.Font = (Font)FindResource("globalFont");
            dateLabel.FontSize = 13d;
            // EndAndExpand pushes the date to the right edge of its Auto column.
            dateLabel.HorizontalOptions = LayoutOptions.EndAndExpand;
            dateLabel.SetBinding(Label.TextProperty, new Binding("FormattedDate", BindingMode.OneWay));
            dateLabel.TextColor = (Color)FindResource("listFontColor");
            headerGrid.Children.Add(dateLabel);

            contentGrid.Children.Add(headerGrid);

            var bodyLabel = new MitaroLabel();
            Grid.SetRow(bodyLabel, 1);
            Grid.SetColumn(bodyLabel, 0);
            bodyLabel.FontSize = 13d;
            // MaxLines is set through the label's bindable property, which caps the body at two
            // lines.
            bodyLabel.SetValue(MitaroLabel.MaxLinesProperty, 2);
            bodyLabel.Style = (Style)FindResource("listLabelSmallStyle");
            bodyLabel.SetBinding(Label.TextProperty, "Body");
            contentGrid.Children.Add(bodyLabel);

            gridViewCellChat.Children.Add(contentGrid);

            cell.View = gridViewCellChat;
            return cell;
        }

        /// <summary>
        /// Page resources are searched first, so a page key hides an application key with the same
        /// name. Returns null when neither dictionary has the key.
        /// </summary>
        private object FindResource(string key) {
            object value;
            if (Resources != null && Resources.TryGetValue(key, out value)) {
                return value;
            }
            if (Application.Current != null && Application.Current.Resources != null && Application.Current.Resources.TryGetValue(key, out value)) {
                return value;
            }
            return null;
        }

        /// <summary>
        /// Only Android and iOS get a configured value; every other platform gets 0, which
        /// collapses any width or height set from it.
        /// </summary>
        private static double OnPlatformValue(double android, double iOS) {
            if (Device.RuntimePlatform == Device.Android) {
                return android;
            }
            if (Device.RuntimePlatform == Device.iOS) {
                return iOS;
            }
            return 0d;
        }

    }

}
