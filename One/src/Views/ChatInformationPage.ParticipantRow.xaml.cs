/*
 * Builds, in code, the row shown for each chat participant in a list: a ViewCell holding a
 * four-column grid with a round avatar, a small status dot layered over it, the participant's
 * name, an admin badge and a read-receipt icon. LoadDataTemplate creates a fresh cell per call and
 * wires its binding-context and context-menu events to handlers on root. The visuals bind to
 * properties of the item set as the cell's binding context, and data triggers swap images,
 * colours, text or visibility based on those values. Styles, colours and placeholders come through
 * Resource, which checks root's own resources before the application's.
 */
using Mitaro3Toolkit;
using FFImageLoading.Forms;
using FFImageLoading.Transformations;
using ImageCircle.Forms.Plugin.Abstractions;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace One.Views
{
    public partial class ChatInformationPage : ContentPage
    {
        private sealed partial class ParticipantItemTemplate
        {
            /// <summary>
            /// Returns a new cell on each call, so every row gets its own controls, bindings and
            /// triggers; only the resource objects looked up by key are shared between rows.
            /// </summary>
            internal object LoadDataTemplate()
            {
                var cell = new ViewCell();
                // Gives each created cell its own name scope rather than sharing one across rows.
                NameScope.SetNameScope(cell, new NameScope());
                // root's handler runs whenever this row's binding context changes, so it sees each
                // participant item the cell is given.
                cell.BindingContextChanged += root.Handle_BindingContextChanged;

                var menuItem = new MenuItem();
                menuItem.Clicked += root.Handle_ContextAction_Clicked;
                // Binding to "." passes the whole participant item as the command parameter, so
                // the click handler receives the row's item rather than a single property.
                menuItem.SetBinding(MenuItem.CommandParameterProperty, new Binding("."));
                menuItem.IsDestructive = true;
                // The menu text is computed from the participant's name through the
                // ListContextActionConverter resource; IsDestructive marks the action as
                // destructive in the platform's context menu.
                menuItem.SetBinding(MenuItem.TextProperty, new Binding("name", converter: (IValueConverter)Resource("ListContextActionConverter")));
                cell.ContextActions.Add(menuItem);

                var grid = new Grid
                {
                    Padding = new Thickness(0, 10, 10, 0),
                    ColumnSpacing = 0,
                    RowSpacing = 0
                };
                // Columns are the avatar (72 on Android, 75 on iOS), the name taking the remaining
                // width, a 64-unit admin badge and a 16-unit read icon; the single Auto row sizes
                // to its tallest child.
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = (GridLength)new OnPlatform<GridLength> { Android = new GridLength(72), iOS = new GridLength(75) } });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(64) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

                var image = new CachedImage
                {
                    Margin = new Thickness(0),
                    ErrorPlaceholder = (ImageSource)Resource("UserImageErrorPlaceholder"),
                    HorizontalOptions = LayoutOptions.Center,
                    LoadingPlaceholder = (ImageSource)Resource("UserImageLoadingPlaceholder"),
                    VerticalOptions = LayoutOptions.Center
                };
                Grid.SetRow(image, 0);
                // The fourth Binding argument is the converter parameter, so
                // "placeholder_image_large.png" is handed to OneImageConverter together with the
                // bound image value.
                image.SetBinding(CachedImage.SourceProperty, new Binding("image", BindingMode.OneWay, (IValueConverter)Resource("OneImageConverter"), "placeholder_image_large.png"));
                // CircleTransformation crops the loaded bitmap to a circle before display.
                image.Transformations.Add(new CircleTransformation());
                // The OnPlatform cast picks the value for the running platform: 52 on Android, 55
                // on iOS, for both height and width.
                image.HeightRequest = (double)new OnPlatform<double> { Android = 52d, iOS = 55d };
                image.WidthRequest = (double)new OnPlatform<double> { Android = 52d, iOS = 55d };
                grid.Children.Add(image);

                // No column is set, so the dot shares column 0 with the avatar and sits at its
                // top-left, pushed 10 units right by its margin; red.png stays shown when no
                // status trigger matches.
                var statusImage = new CircleImage
                {
                    Margin = new Thickness(10, 0, 0, 0),
                    BorderColor = Color.White,
                    BorderThickness = 2,
                    HeightRequest = 15d,
                    HorizontalOptions = LayoutOptions.Start,
                    Source = ImageSource.FromFile("red.png"),
                    VerticalOptions = LayoutOptions.Start,
                    WidthRequest = 15d
                };
                Grid.SetRow(statusImage, 0);
                // Each trigger replaces the dot's source when userinfoDto.Status equals the given
                // string, for example "dnd" shows orange.png; "online", "mobile" and
                // "mobileonline" all map to green.png.
                statusImage.Triggers.Add(StatusTrigger("online", "green.png"));
                statusImage.Triggers.Add(StatusTrigger("dnd", "orange.png"));
                statusImage.Triggers.Add(StatusTrigger("away", "yellow.png"));
                statusImage.Triggers.Add(StatusTrigger("mobile", "green.png"));
                statusImage.Triggers.Add(StatusTrigger("mobileonline", "green.png"));
                // This trigger binds to "status" instead of userinfoDto.Status and hides the dot
                // for rows whose status is "groupIcon".
                statusImage.Triggers.Add(new DataTrigger(typeof(CircleImage))
                {
                    Binding = new Binding("status"),
                    Value = "groupIcon",
                    Setters = { new Setter { Property = VisualElement.IsVisibleProperty, Value = false } }
                });
                grid.Children.Add(statusImage);

                var nameLabel = new Label
                {
                    Margin = new Thickness(5, 0, 5, 0),
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    Style = (Style)Resource("listLabelStyle")
                };
                Grid.SetRow(nameLabel, 0);
                Grid.SetColumn(nameLabel, 1);
                nameLabel.SetBinding(Label.TextProperty, new Binding("name"));
                nameLabel.TextColor = (Color)Resource("listFontColor");
                nameLabel.VerticalOptions = LayoutOptions.Center;
                // When isAngemeldeterBenutzer matches "true", the bound name is replaced with the
                // fixed text "Du".
                nameLabel.Triggers.Add(new DataTrigger(typeof(Label))
                {
                    Binding = new Binding("isAngemeldeterBenutzer"),
                    Value = "true",
                    Setters = { new Setter { Property = Label.TextProperty, Value = "Du" } }
                });
                grid.Children.Add(nameLabel);

                // One colour instance is used for both the badge outline and its text so the two
                // always match.
                var adminColor = new Color(0.3450980484485626, 0.6235294342041016, 0.03921568766236305, 1d);

                var adminFrame = new RoundedCornerFrame
                {
                    Margin = new Thickness(0, 0, 5, 0),
                    Padding = new Thickness(3),
                    BackgroundColor = (Color)Resource("windowBackgroundColor"),
                    HasShadow = false,
                    HeightRequest = 30d,
                    HorizontalOptions = LayoutOptions.EndAndExpand,
                    OutlineColor = adminColor,
                    VerticalOptions = LayoutOptions.Center
                };
                Grid.SetRow(adminFrame, 0);
                Grid.SetColumn(adminFrame, 2);
                // The whole badge, frame and label together, is shown or hidden by the item's
                // admin value.
                adminFrame.SetBinding(VisualElement.IsVisibleProperty, new Binding("admin"));

                var adminLabel = new Label
                {
                    Margin = new Thickness(2, 0, 2, 0),
                    Font = (Font)Resource("globalFont")
                };
                adminLabel.FontSize = 15d;
                adminLabel.HorizontalTextAlignment = TextAlignment.Center;
                adminLabel.Text = "Admin";
                adminLabel.TextColor = adminColor;
                adminLabel.VerticalTextAlignment = TextAlignment.Center;
                adminFrame.Content = adminLabel;
                grid.Children.Add(adminFrame);

                var readIcon = new IconView();
                Grid.SetRow(readIcon, 0);
                Grid.SetColumn(readIcon, 3);
                // Starting colour before any trigger applies; the isLastMessageRead triggers then
                // switch between this and clickableColor.
                readIcon.Foreground = (Color)Resource("ungelesenIconColor");
                readIcon.HeightRequest = 16d;
                readIcon.SetValue(IconView.SourceProperty, "ic_done_all.png");
                readIcon.VerticalOptions = LayoutOptions.Center;
                readIcon.WidthRequest = 16d;
                readIcon.Triggers.Add(new DataTrigger(typeof(IconView))
                {
                    Binding = new Binding("isLastMessageRead"),
                    Value = "False",
                    Setters = { new Setter { Property = IconView.ForegroundProperty, Value = Resource("ungelesenIconColor") } }
                });
                readIcon.Triggers.Add(new DataTrigger(typeof(IconView))
                {
                    Binding = new Binding("isLastMessageRead"),
                    Value = "True",
                    Setters = { new Setter { Property = IconView.ForegroundProperty, Value = Resource("clickableColor") } }
                });
                // Hides the read icon for "groupIcon" rows, following the same rule as the status
                // dot.
                readIcon.Triggers.Add(new DataTrigger(typeof(IconView))
                {
                    Binding = new Binding("status"),
                    Value = "groupIcon",
                    Setters = { new Setter { Property = VisualElement.IsVisibleProperty, Value = false } }
                });
                grid.Children.Add(readIcon);

                cell.View = grid;
                return cell;
            }

            /// <summary>
            /// Builds one status-to-image trigger; its target type is CircleImage, so it can only
            /// be attached to CircleImage controls such as the status dot.
            /// </summary>
            private static DataTrigger StatusTrigger(string status, string imageFile)
            {
                return new DataTrigger(typeof(CircleImage))
                {
                    Binding = new Binding("userinfoDto.Status"),
                    Value = status,
                    Setters = { new Setter { Property = Image.SourceProperty, Value = ImageSource.FromFile(imageFile) } }
                };
            }

            /// <summary>
            /// Looks up a resource by key, first in root.Resources when that dictionary exists and
            /// holds the key, otherwise in the application-wide dictionary, so root can override
            /// any shared style or colour.
            /// </summary>
            private object Resource(string key)
            {
                if (root.Resources != null && root.Resources.TryGetValue(key, out var value))
                    return value;
                return Application.Current.Resources[key];
            }
        }
    }
}
