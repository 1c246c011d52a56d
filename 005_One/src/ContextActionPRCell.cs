using System.Windows.Input;
using Xamarin.Forms;

namespace One
{
    /// <summary>
    /// A list row of picture, title, detail and a right-hand label, with a count badge docked to
    /// the picture. Tapping the row runs Command with CommandParameter.
    /// </summary>
    public class ContextActionPRCell : ViewCell
    {
        public static readonly BindableProperty CommandProperty = BindableProperty.Create(nameof(Command), typeof(ICommand), typeof(ContextActionPRCell));
        public static readonly BindableProperty CommandParameterProperty = BindableProperty.Create(nameof(CommandParameter), typeof(object), typeof(ContextActionPRCell));
        public static readonly BindableProperty ImageSourceProperty = BindableProperty.Create(nameof(ImageSource), typeof(ImageSource), typeof(ContextActionPRCell));
        public static readonly BindableProperty MainTitleTextProperty = BindableProperty.Create(nameof(MainTitleText), typeof(string), typeof(ContextActionPRCell));
        public static readonly BindableProperty MainDetailTextProperty = BindableProperty.Create(nameof(MainDetailText), typeof(string), typeof(ContextActionPRCell));
        public static readonly BindableProperty RightLabelTextProperty = BindableProperty.Create(nameof(RightLabelText), typeof(string), typeof(ContextActionPRCell));
        public static readonly BindableProperty DockThumbnailBadgeConfigProperty = BindableProperty.Create(nameof(DockThumbnailBadgeConfig), typeof(string), typeof(ContextActionPRCell), "Left");
        public static readonly BindableProperty ThumbnailBadgeProperty = BindableProperty.Create(nameof(ThumbnailBadge), typeof(object), typeof(ContextActionPRCell));
        public static readonly BindableProperty ThumbnailBadgeTextProperty = BindableProperty.Create(nameof(ThumbnailBadgeText), typeof(string), typeof(ContextActionPRCell));
        public static readonly BindableProperty BadgeColorProperty = BindableProperty.Create(nameof(BadgeColor), typeof(Color), typeof(ContextActionPRCell), Color.Default);

        public ICommand Command { get => (ICommand)GetValue(CommandProperty); set => SetValue(CommandProperty, value); }
        public object CommandParameter { get => GetValue(CommandParameterProperty); set => SetValue(CommandParameterProperty, value); }
        public ImageSource ImageSource { get => (ImageSource)GetValue(ImageSourceProperty); set => SetValue(ImageSourceProperty, value); }
        public string MainTitleText { get => (string)GetValue(MainTitleTextProperty); set => SetValue(MainTitleTextProperty, value); }
        public string MainDetailText { get => (string)GetValue(MainDetailTextProperty); set => SetValue(MainDetailTextProperty, value); }
        public string RightLabelText { get => (string)GetValue(RightLabelTextProperty); set => SetValue(RightLabelTextProperty, value); }
        public string DockThumbnailBadgeConfig { get => (string)GetValue(DockThumbnailBadgeConfigProperty); set => SetValue(DockThumbnailBadgeConfigProperty, value); }
        public object ThumbnailBadge { get => GetValue(ThumbnailBadgeProperty); set => SetValue(ThumbnailBadgeProperty, value); }
        public string ThumbnailBadgeText { get => (string)GetValue(ThumbnailBadgeTextProperty); set => SetValue(ThumbnailBadgeTextProperty, value); }
        public Color BadgeColor { get => (Color)GetValue(BadgeColorProperty); set => SetValue(BadgeColorProperty, value); }

        public ContextActionPRCell()
        {
            var image = new Image { WidthRequest = 52, HeightRequest = 52 };
            image.SetBinding(Image.SourceProperty, new Binding(nameof(ImageSource), source: this));

            // The badge sits on the side of the picture that DockThumbnailBadgeConfig names and is
            // shown only while there is a badge text.
            var badgeLabel = new Label { FontSize = 10, TextColor = Color.White };
            badgeLabel.SetBinding(Label.TextProperty, new Binding(nameof(ThumbnailBadgeText), source: this));
            var badge = new Frame { Padding = new Thickness(4, 0), CornerRadius = 8, HasShadow = false, Content = badgeLabel, VerticalOptions = LayoutOptions.Start };
            badge.SetBinding(VisualElement.BackgroundColorProperty, new Binding(nameof(BadgeColor), source: this));
            badge.SetBinding(VisualElement.IsVisibleProperty, new Binding(nameof(ThumbnailBadgeText), source: this, converter: new NotEmptyConverter()));
            badge.SetBinding(View.HorizontalOptionsProperty, new Binding(nameof(DockThumbnailBadgeConfig), source: this, converter: new DockConverter()));

            var title = new Label { FontAttributes = FontAttributes.Bold };
            title.SetBinding(Label.TextProperty, new Binding(nameof(MainTitleText), source: this));
            var detail = new Label { FontSize = 12 };
            detail.SetBinding(Label.TextProperty, new Binding(nameof(MainDetailText), source: this));
            var right = new Label { FontSize = 12, VerticalOptions = LayoutOptions.Center };
            right.SetBinding(Label.TextProperty, new Binding(nameof(RightLabelText), source: this));

            var grid = new Grid { Padding = new Thickness(10, 5), ColumnSpacing = 10 };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(52) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.Children.Add(image, 0, 0);
            grid.Children.Add(badge, 0, 0);
            grid.Children.Add(new StackLayout { Spacing = 2, VerticalOptions = LayoutOptions.Center, Children = { title, detail } }, 1, 0);
            grid.Children.Add(right, 2, 0);
            View = grid;

            Tapped += (sender, e) =>
            {
                if (Command != null && Command.CanExecute(CommandParameter))
                {
                    Command.Execute(CommandParameter);
                }
            };
        }

        private class NotEmptyConverter : IValueConverter
        {
            public object Convert(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture) => !string.IsNullOrEmpty(value?.ToString());
            public object ConvertBack(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture) => value;
        }

        private class DockConverter : IValueConverter
        {
            public object Convert(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture) => "Right".Equals(value) ? LayoutOptions.End : LayoutOptions.Start;
            public object ConvertBack(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture) => value;
        }
    }
}
