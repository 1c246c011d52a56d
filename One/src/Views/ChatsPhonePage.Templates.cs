using FFImageLoading.Forms;
using FFImageLoading.Transformations;
using ImageCircle.Forms.Plugin.Abstractions;
using Xamarin.Forms;

namespace One.Views
{
    public partial class ChatsPhonePage : ContentPage
    {
        /// <summary>
        /// The row of the chat list (listViewChats): the chat row below, plus the image tap that
        /// opens the chat's information or the partner's profile, and the context action that
        /// leaves or deletes the chat.
        /// </summary>
        private sealed class ChatItemTemplate
        {
            internal ChatsPhonePage root;

            internal object LoadDataTemplate()
            {
                var cell = new ViewCell();

                var deleteItem = new MenuItem { IsDestructive = true };
                deleteItem.Clicked += root.Handle_ContextAction_Clicked;
                // The handler reads the row's ChatDto from the CommandParameter.
                deleteItem.SetBinding(MenuItem.CommandParameterProperty, new Binding("."));
                // gruppenChat through the converter gives "gruppe_verlassen" or "delete_chat", the
                // same words OnDeleteChatClicked asks with.
                deleteItem.SetBinding(MenuItem.TextProperty, new Binding("gruppenChat", converter: root.GetResource<IValueConverter>("ListContextActionConverter")));
                cell.ContextActions.Add(deleteItem);

                var row = root.CreateChatRow(out CachedImage image);
                var tapGestureRecognizer = new TapGestureRecognizer { NumberOfTapsRequired = 1 };
                // Handle_ImageTapped takes the ChatDto from the image's BindingContext.
                tapGestureRecognizer.Tapped += root.Handle_ImageTapped;
                image.GestureRecognizers.Add(tapGestureRecognizer);

                cell.View = row;
                return cell;
            }
        }

        /// <summary>
        /// The row of a chat inside a tour group (listViewTouren). It is opened through the list's
        /// ItemTapped (Handle_TourTapped); leaving or deleting is done in the chat list.
        /// </summary>
        private sealed class TourItemTemplate
        {
            internal ChatsPhonePage root;

            internal object LoadDataTemplate()
            {
                return new ViewCell { View = root.CreateChatRow(out _) };
            }
        }

        /// <summary>
        /// One ChatDto in a row of the list's fixed height: round chat image with the partner's
        /// status dot, name and time of the last activity, last message and the count of new
        /// messages.
        /// </summary>
        private Grid CreateChatRow(out CachedImage image)
        {
            var grid = new Grid
            {
                Padding = new Thickness(0, 10, 10, 0),
                ColumnSpacing = 0,
                RowSpacing = 0
            };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = (GridLength)new OnPlatform<GridLength> { Android = new GridLength(72), iOS = new GridLength(75) } });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            image = new CachedImage
            {
                ErrorPlaceholder = GetResource<ImageSource>("UserImageErrorPlaceholder"),
                HorizontalOptions = LayoutOptions.Center,
                LoadingPlaceholder = GetResource<ImageSource>("UserImageLoadingPlaceholder"),
                VerticalOptions = LayoutOptions.Center,
                HeightRequest = (double)new OnPlatform<double> { Android = 52d, iOS = 55d },
                WidthRequest = (double)new OnPlatform<double> { Android = 52d, iOS = 55d }
            };
            image.SetBinding(CachedImage.SourceProperty, new Binding("image", BindingMode.OneWay, GetResource<IValueConverter>("OneImageConverter"), "placeholder_image_large.png"));
            image.Transformations.Add(new CircleTransformation());
            grid.Children.Add(image, 0, 0);

            // Only a one-to-one chat has a partner whose status the view model keeps in
            // participantStatus; red stands for any status the triggers don't name.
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
            statusImage.SetBinding(IsVisibleProperty, "isEinzelchat");
            foreach (var status in new[] { new[] { "online", "green.png" }, new[] { "dnd", "orange.png" }, new[] { "away", "yellow.png" }, new[] { "mobile", "green.png" }, new[] { "mobileonline", "green.png" } })
            {
                statusImage.Triggers.Add(new DataTrigger(typeof(CircleImage))
                {
                    Binding = new Binding("participantStatus"),
                    Value = status[0],
                    Setters = { new Setter { Property = Image.SourceProperty, Value = ImageSource.FromFile(status[1]) } }
                });
            }
            grid.Children.Add(statusImage, 0, 0);

            var contentGrid = new Grid
            {
                ColumnSpacing = 5,
                RowSpacing = 0
            };
            contentGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
            contentGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            contentGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            contentGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            var nameLabel = new Label
            {
                LineBreakMode = LineBreakMode.TailTruncation,
                Style = GetResource<Style>("listLabelStyle"),
                TextColor = GetResource<Color>("listFontColor")
            };
            nameLabel.SetBinding(Label.TextProperty, "name");
            contentGrid.Children.Add(nameLabel, 0, 0);

            var timeLabel = new Label
            {
                Font = GetResource<Font>("globalFont"),
                FontSize = 13,
                HorizontalOptions = LayoutOptions.End,
                TextColor = GetResource<Color>("listFontColor")
            };
            timeLabel.SetBinding(Label.TextProperty, "formattedLastActivityShort");
            contentGrid.Children.Add(timeLabel, 1, 0);

            var lastMessageLabel = new Label
            {
                LineBreakMode = LineBreakMode.TailTruncation,
                Style = GetResource<Style>("listLabelSmallStyle"),
                TextColor = GetResource<Color>("listDetailFontColor")
            };
            lastMessageLabel.SetBinding(Label.TextProperty, "lastMessage");
            contentGrid.Children.Add(lastMessageLabel, 0, 1);

            // countNewMessages switches isCountNewMessagesVisible, so a read chat shows no badge.
            var badgeFrame = new Frame
            {
                Padding = new Thickness(6, 1),
                BackgroundColor = GetResource<Color>("clickableColor"),
                CornerRadius = 9,
                HasShadow = false,
                HorizontalOptions = LayoutOptions.End,
                VerticalOptions = LayoutOptions.Center
            };
            badgeFrame.SetBinding(IsVisibleProperty, "isCountNewMessagesVisible");
            var badgeLabel = new Label
            {
                Font = GetResource<Font>("globalFont"),
                FontAttributes = FontAttributes.Bold,
                FontSize = 12,
                TextColor = Color.White
            };
            badgeLabel.SetBinding(Label.TextProperty, "countNewMessages");
            badgeFrame.Content = badgeLabel;
            contentGrid.Children.Add(badgeFrame, 1, 1);

            grid.Children.Add(contentGrid, 1, 0);
            return grid;
        }
    }
}
