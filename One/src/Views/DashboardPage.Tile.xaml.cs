/*
 * Builds the visual tree for one dashboard tile in code. The tree is a vertical stack: a grid that
 * puts a rounded, tappable frame and a red count badge in the same cell, then a short name label
 * underneath. Inside the frame, either an icon or a news-title text is shown. Every changing value
 * is bound by path to the binding context, so the same tree shows whichever item it is applied to.
 * Taps go to the root page's handler, and named resources are looked up on that page before the
 * application.
 */
using Mitaro3Toolkit.Base;
using FFImageLoading.Forms;
using System;
using Xamarin.Forms;

namespace One.Views
{
    public partial class DashboardPage : BaseContentPage
    {
        private sealed partial class WidgetContainerTemplate
        {
            internal sealed partial class TileTemplate
            {
                /// <summary>
                /// Creates new views on every call, so no two tiles share a view instance or its
                /// bindings.
                /// </summary>
                internal object LoadDataTemplate()
                {
                    StackLayout template = new StackLayout
                    {
                        HorizontalOptions = LayoutOptions.FillAndExpand,
                        Orientation = StackOrientation.Vertical,
                        VerticalOptions = LayoutOptions.FillAndExpand
                    };

                    // No rows or columns are defined, so the frame and the badge share the single
                    // cell, and the badge, added later, draws over the frame.
                    Grid tileGrid = new Grid();

                    Frame widgetFrame = new Frame
                    {
                        CornerRadius = 6f,
                        HasShadow = false
                    };
                    // Margin, padding and background come from the bound item, so each tile can be
                    // sized and tinted differently.
                    widgetFrame.SetBinding(View.MarginProperty, new Binding("WidgetMargin"));
                    widgetFrame.SetBinding(Xamarin.Forms.Layout.PaddingProperty, new Binding("WidgetPadding"));
                    widgetFrame.SetBinding(VisualElement.BackgroundColorProperty, new Binding("WidgetMainColor"));

                    TapGestureRecognizer tapGestureRecognizer = new TapGestureRecognizer
                    {
                        NumberOfTapsRequired = 1
                    };
                    // Each built tree adds its own recognizer, so taps on the frame's icon or
                    // title text reach the root page's handler.
                    tapGestureRecognizer.Tapped += root.Handle_WidgetTapped;
                    widgetFrame.GestureRecognizers.Add(tapGestureRecognizer);

                    Grid iconGrid = new Grid();
                    // One auto-sized cell, so the icon and the title label sit on top of each
                    // other and their visibility decides which is seen.
                    iconGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                    iconGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                    CachedImage cachedImage = new CachedImage
                    {
                        Aspect = Aspect.AspectFit,
                        HorizontalOptions = LayoutOptions.Center,
                        VerticalOptions = LayoutOptions.Center
                    };
                    Grid.SetRow(cachedImage, 0);
                    Grid.SetColumn(cachedImage, 0);
                    cachedImage.SetBinding(VisualElement.BackgroundColorProperty, new Binding("WidgetMainColor"));
                    cachedImage.SetBinding(VisualElement.HeightRequestProperty, new Binding("IconWidthAndHeight"));
                    cachedImage.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsWidgetIconVisible"));
                    // Shown while the bound source is still loading.
                    cachedImage.SetValue(CachedImage.LoadingPlaceholderProperty, new FFImageLoading.Forms.ImageSourceConverter().ConvertFromInvariantString("ic_widget_default.png"));
                    // The converter is found through FindStaticResource, and it receives the
                    // default icon's file name as its parameter.
                    cachedImage.SetBinding(CachedImage.SourceProperty, new Binding(
                        "DisplayedWidgetIcon",
                        converter: (IValueConverter)FindStaticResource("OneImageConverter"),
                        converterParameter: "ic_widget_default.png"));
                    cachedImage.SetBinding(VisualElement.WidthRequestProperty, new Binding("IconWidthAndHeight"));
                    iconGrid.Children.Add(cachedImage);

                    // The negative top and left margins pull the text 10 units toward the frame's
                    // corner. The fixed 48 by 48 size limits how much title text fits.
                    Label newsTitleLabel = new Label
                    {
                        Margin = new Thickness(-10.0, -10.0, 0.0, 0.0),
                        FontSize = Device.GetNamedSize(NamedSize.Micro, typeof(Label)),
                        HeightRequest = 48.0,
                        TextColor = Color.White,
                        WidthRequest = 48.0
                    };
                    Grid.SetRow(newsTitleLabel, 0);
                    Grid.SetColumn(newsTitleLabel, 0);
                    // When IsWidgetIconVisible is true, the image shows and this trigger hides the
                    // label. When it is false, the image's own binding hides it and the label
                    // shows, so only one of the two is visible.
                    DataTrigger iconVisibleTrigger = new DataTrigger(typeof(Label)) { Binding = new Binding("IsWidgetIconVisible"), Value = true };
                    iconVisibleTrigger.Setters.Add(new Setter { Property = VisualElement.IsVisibleProperty, Value = false });
                    newsTitleLabel.Triggers.Add(iconVisibleTrigger);
                    newsTitleLabel.SetBinding(Label.TextProperty, new Binding("LatestNewsTitleText"));
                    iconGrid.Children.Add(newsTitleLabel);

                    widgetFrame.Content = iconGrid;
                    tileGrid.Children.Add(widgetFrame);

                    // EndAndExpand with Start pins the badge to the top-right corner, 5 units in
                    // from the top and right edges.
                    Frame badgeFrame = new Frame
                    {
                        Margin = new Thickness(0.0, 5.0, 5.0, 0.0),
                        Padding = new Thickness(2.0),
                        BackgroundColor = Color.Red,
                        CornerRadius = 5f,
                        HasShadow = false,
                        HorizontalOptions = LayoutOptions.EndAndExpand,
                        VerticalOptions = LayoutOptions.Start
                    };
                    badgeFrame.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsWidgetBadgeVisible"));
                    // A transparent outline leaves only the red fill visible.
                    badgeFrame.SetValue(Frame.OutlineColorProperty, Color.Transparent);

                    Label badgeLabel = new Label
                    {
                        Margin = new Thickness(3.0, 0.0, 3.0, 0.0)
                    };
                    // Font is assigned first, and the bold and size settings after it replace
                    // those parts. If the order were reversed, the resource font would overwrite
                    // them.
                    badgeLabel.Font = (Font)FindStaticResource("globalFont");
                    badgeLabel.FontAttributes = FontAttributes.Bold;
                    badgeLabel.FontSize = 12.0;
                    badgeLabel.SetBinding(Label.TextProperty, new Binding("WidgetBadgeCount"));
                    badgeLabel.TextColor = Color.White;

                    badgeFrame.Content = badgeLabel;
                    tileGrid.Children.Add(badgeFrame);
                    template.Children.Add(tileGrid);

                    Label widgetNameLabel = new Label
                    {
                        FontSize = 11.0,
                        HorizontalTextAlignment = TextAlignment.Center,
                        LineBreakMode = LineBreakMode.TailTruncation,
                        VerticalOptions = LayoutOptions.Start,
                        WidthRequest = 46.0
                    };
                    // With a width of 46 and tail truncation, long names are cut off with an
                    // ellipsis.
                    widgetNameLabel.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsShortNameVisible"));
                    widgetNameLabel.SetBinding(Label.TextProperty, new Binding("WidgetName"));
                    template.Children.Add(widgetNameLabel);

                    return template;
                }

                /// <summary>
                /// TryGetValue keeps a miss on the page quiet. A key missing from both dictionaries
                /// makes the application indexer throw KeyNotFoundException.
                /// </summary>
                private object FindStaticResource(string key)
                {
                    if (root.Resources != null && root.Resources.TryGetValue(key, out object value))
                    {
                        return value;
                    }
                    return Application.Current.Resources[key];
                }
            }
        }
    }
}
