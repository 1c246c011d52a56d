/*
 * Builds the template for the headers of a grouped chat list. Each header is a single-row cell, 35
 * units high, with a fixed icon, a bold title bound to the item and a bound state icon. Tapping
 * anywhere on the row raises Handle_HeaderTapped. Colours and styles come from FindStaticResource,
 * which checks the page's resources before the application's.
 */
using Xamarin.Forms;

namespace One.Views
{
    public partial class ChatsPhonePage : ContentPage
    {
        private DataTemplate CreateGroupHeaderTemplate()
        {
            // The factory runs once for each header cell created, so every header gets its own
            // grid and tap recognizer.
            return new DataTemplate(() =>
            {
                var grid = new Grid
                {
                    Margin = new Thickness(0),
                    Padding = new Thickness(0),
                    BackgroundColor = (Color)FindStaticResource("listBackgroundColor"),
                    ColumnSpacing = 0,
                    RowSpacing = 0,
                    VerticalOptions = LayoutOptions.Center
                };

                var tapGestureRecognizer = new TapGestureRecognizer
                {
                    NumberOfTapsRequired = 1
                };
                tapGestureRecognizer.Tapped += Handle_HeaderTapped;
                grid.GestureRecognizers.Add(tapGestureRecognizer);

                // The two icon columns size to their content and the title takes the width left
                // between them, so a long title cannot push the state icon off the row.
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                // This row height matches the ViewCell Height of 35 set below.
                grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(35) });

                var tourImage = new Image
                {
                    Margin = new Thickness(10, 0, 0, 0),
                    HeightRequest = 20,
                    Source = "ic_tour.png",
                    VerticalOptions = LayoutOptions.Center,
                    WidthRequest = 20
                };
                Grid.SetRow(tourImage, 0);
                Grid.SetColumn(tourImage, 0);
                grid.Children.Add(tourImage);

                var titleLabel = new Label
                {
                    Margin = new Thickness(10, 0, 5, 0),
                    FontAttributes = FontAttributes.Bold,
                    Style = (Style)FindStaticResource("listLabelStyle"),
                    VerticalOptions = LayoutOptions.Center
                };
                // Binds to formattedTitle on the header's binding context, which is the group
                // item.
                titleLabel.SetBinding(Label.TextProperty, "formattedTitle");
                Grid.SetRow(titleLabel, 0);
                Grid.SetColumn(titleLabel, 1);
                grid.Children.Add(titleLabel);

                var stateImage = new Image
                {
                    Margin = new Thickness(0, 0, 10, 0),
                    VerticalOptions = LayoutOptions.Center,
                    WidthRequest = 15
                };
                // No Source is set here, so the image stays empty until StateIcon supplies one;
                // only the width is fixed and the height comes from the row.
                stateImage.SetBinding(Image.SourceProperty, "StateIcon");
                Grid.SetRow(stateImage, 0);
                Grid.SetColumn(stateImage, 2);
                grid.Children.Add(stateImage);

                return new ViewCell
                {
                    Height = 35,
                    View = grid
                };
            });
        }

        private object FindStaticResource(string key)
        {
            // Page resources win when both dictionaries hold the key; the out variable is then
            // reused for the application lookup.
            if (Resources != null && Resources.TryGetValue(key, out var value))
                return value;

            if (Application.Current?.Resources != null && Application.Current.Resources.TryGetValue(key, out value))
                return value;

            // Returned when neither dictionary holds the key.
            return null;
        }
    }
}
