/*
 * Builds, in code, the element tree for a single dashboard tile, with nearly every visible value
 * bound to a property of the tile's binding context. LoadDataTemplate assembles a frame that shows
 * either an icon or a news headline. It lays a red count badge over that frame in the same grid
 * cell and stacks a truncated name label beneath it. The returned StackLayout is the tile's root.
 * Resources the template needs are found through FindStaticResource, which checks the elements in
 * parentValues before falling back to the application's resources, and taps on the frame go to
 * root.Handle_WidgetTapped.
 */
namespace One.Views {
    using FFImageLoading.Forms;
    using Xamarin.Forms;
    using Xamarin.Forms.Xaml;
    
    
    public partial class DashboardPage : global::Mitaro3Toolkit.Base.BaseContentPage {
        private sealed partial class WidgetContainerTemplate {
            internal sealed partial class TileTemplate {
                /// <summary>
                /// A new tree, with its own gesture recognizer, is built on every call, so no
                /// control is shared between tiles.
                /// </summary>
                internal object LoadDataTemplate() {
                    var widgetFrame = new Frame {
                        CornerRadius = 6f,
                        HasShadow = false
                    };
                    // Margin, padding and background come from the bound item, so each widget
                    // sizes and colors its own tile.
                    widgetFrame.SetBinding(View.MarginProperty, new Binding("WidgetMargin"));
                    widgetFrame.SetBinding(Layout.PaddingProperty, new Binding("WidgetPadding"));
                    widgetFrame.SetBinding(VisualElement.BackgroundColorProperty, new Binding("WidgetMainColor"));

                    var tapGesture = new TapGestureRecognizer {
                        NumberOfTapsRequired = 1
                    };
                    tapGesture.Tapped += root.Handle_WidgetTapped;
                    // The recognizer sits on the frame alone; the badge and the name label are
                    // siblings of the frame in the tree, not children of it.
                    widgetFrame.GestureRecognizers.Add(tapGesture);

                    var contentGrid = new Grid();
                    // A single auto-sized cell holds both the icon and the headline, so whichever
                    // of them is visible sets the frame's content size.
                    contentGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                    contentGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                    var iconImage = new CachedImage {
                        Aspect = Aspect.AspectFit,
                        HorizontalOptions = LayoutOptions.Center,
                        LoadingPlaceholder = "ic_widget_default.png"
                    };
                    iconImage.SetBinding(VisualElement.BackgroundColorProperty, new Binding("WidgetMainColor"));
                    // Height and width (set below) both bind to IconWidthAndHeight, which keeps
                    // the icon square.
                    iconImage.SetBinding(VisualElement.HeightRequestProperty, new Binding("IconWidthAndHeight"));
                    iconImage.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsWidgetIconVisible"));
                    // If no resource has this key, FindStaticResource returns null and the binding
                    // runs with no converter; the placeholder filename is passed as the converter
                    // parameter.
                    iconImage.SetBinding(CachedImage.SourceProperty, new Binding(
                        "DisplayedWidgetIcon",
                        converter: (IValueConverter)FindStaticResource("OneImageConverter"),
                        converterParameter: "ic_widget_default.png"));
                    iconImage.VerticalOptions = LayoutOptions.Center;
                    iconImage.SetBinding(VisualElement.WidthRequestProperty, new Binding("IconWidthAndHeight"));
                    contentGrid.Children.Add(iconImage);

                    var newsTitleLabel = new Label {
                        Margin = new Thickness(-10, -10, 0, 0),
                        FontSize = Device.GetNamedSize(NamedSize.Micro, typeof(Label)),
                        HeightRequest = 48
                    };
                    // The trigger hides the headline when IsWidgetIconVisible is true, which is
                    // when the icon's own binding shows the icon; when it is false the icon is
                    // hidden and the label keeps its default visibility, so one of the two shows
                    // at a time.
                    newsTitleLabel.Triggers.Add(new DataTrigger(typeof(Label)) {
                        Binding = new Binding("IsWidgetIconVisible"),
                        Value = true,
                        Setters = { new Setter { Property = VisualElement.IsVisibleProperty, Value = false } }
                    });
                    newsTitleLabel.SetBinding(Label.TextProperty, new Binding("LatestNewsTitleText"));
                    newsTitleLabel.TextColor = Color.White;
                    newsTitleLabel.WidthRequest = 48;
                    contentGrid.Children.Add(newsTitleLabel);

                    widgetFrame.Content = contentGrid;

                    // Both frames are added without a row or column, so both land in cell 0,0, and
                    // the badge, added second, draws on top.
                    var tileGrid = new Grid();
                    tileGrid.Children.Add(widgetFrame);

                    var badgeFrame = new Frame {
                        Margin = new Thickness(0, 5, 5, 0),
                        Padding = new Thickness(2),
                        BackgroundColor = Color.Red,
                        CornerRadius = 5f,
                        HasShadow = false,
                        HorizontalOptions = LayoutOptions.EndAndExpand
                    };
                    badgeFrame.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsWidgetBadgeVisible"));
                    badgeFrame.OutlineColor = Color.Transparent;
                    badgeFrame.VerticalOptions = LayoutOptions.Start;

                    var badgeLabel = new Label {
                        Margin = new Thickness(3, 0, 3, 0)
                    };
                    // Font is a struct, so this cast unboxes the resource, and the key must
                    // resolve for template loading to succeed.
                    badgeLabel.Font = (Font)FindStaticResource("globalFont");
                    badgeLabel.FontAttributes = FontAttributes.Bold;
                    badgeLabel.FontSize = 12;
                    badgeLabel.SetBinding(Label.TextProperty, new Binding("WidgetBadgeCount"));
                    badgeLabel.TextColor = Color.White;
                    badgeFrame.Content = badgeLabel;
                    tileGrid.Children.Add(badgeFrame);

                    var tileLayout = new StackLayout {
                        HorizontalOptions = LayoutOptions.FillAndExpand,
                        Orientation = StackOrientation.Vertical,
                        VerticalOptions = LayoutOptions.FillAndExpand
                    };
                    tileLayout.Children.Add(tileGrid);

                    var nameLabel = new Label {
                        FontSize = 11,
                        HorizontalTextAlignment = TextAlignment.Center
                    };
                    nameLabel.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsShortNameVisible"));
                    // Tail truncation within the fixed width of 46 ends long names with an
                    // ellipsis instead of widening the tile.
                    nameLabel.LineBreakMode = LineBreakMode.TailTruncation;
                    nameLabel.SetBinding(Label.TextProperty, new Binding("WidgetName"));
                    nameLabel.VerticalOptions = LayoutOptions.Start;
                    nameLabel.WidthRequest = 46;
                    tileLayout.Children.Add(nameLabel);

                    return tileLayout;
                }

                /// <summary>
                /// Each element in parentValues is checked in order, and the first one whose
                /// Resources holds the key wins. After that comes Application.Current's dictionary.
                /// The result is null when nothing matches or when there is no current application.
                /// </summary>
                private object FindStaticResource(string key) {
                    if (parentValues != null) {
                        foreach (var parent in parentValues) {
                            if (parent is VisualElement element && element.Resources != null && element.Resources.TryGetValue(key, out var value))
                                return value;
                        }
                    }
                    var application = Application.Current;
                    if (application != null && application.Resources != null && application.Resources.TryGetValue(key, out var applicationValue))
                        return applicationValue;
                    return null;
                }
            }
        }
    }
}
