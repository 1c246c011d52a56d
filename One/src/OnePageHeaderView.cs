/*
 * Builds a page header as a relative layout that stacks several views, most of which swap with one
 * another: a centered logo or title label, a circular user avatar or an icon button at the left
 * edge, a search bar with a cancel button, a row of right-hand icons and an optional bottom line.
 * The constructor creates each child once and places it with constraints that measure the child
 * against the header on every layout pass. The bindable properties then only toggle visibility,
 * swap sources or rewire commands on those existing children, so their change callbacks rely on
 * the constructor having run first. Items added to the right-icon collection are copied into new
 * icon views, and a messaging subscription refreshes the avatar when the user picture changes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using Mitaro3Toolkit;
using FFImageLoading.Forms;
using FFImageLoading.Transformations;
using Xamarin.Forms;
using One.ViewModels;
using Xamarin.Essentials;

namespace One
{
    using System.Collections.ObjectModel;

    public class OnePageHeaderView : RelativeLayout
    {
        /// <summary>
        /// _currentUserManager supplies the current user's image for the avatar, and _mitaroLogger
        /// receives each exception caught in this class; BaseInit sets both.
        /// </summary>
        private ICurrentUserManager _currentUserManager;
        private IMitaroLogger _mitaroLogger;

        /// <summary>
        /// The child views are created in BaseInit, and the property callbacks use them without
        /// null checks.
        /// </summary>
        private SearchBar searchBar;
        private Image image;
        private CachedImage cachedImage;
        private Button searchBarCancelButton;
        private Label labelTitle;
        private IconView leftButton;
        private BoxView boxViewBottomLine;
        /// <summary>
        /// Holds the delegate currently attached to searchBar.TextChanged, so the next command
        /// change can detach exactly that delegate before attaching a new one. Without it, each
        /// change would add another handler, and earlier commands would keep running on every
        /// keystroke.
        /// </summary>
        private EventHandler<TextChangedEventArgs> searchTextChangedHandler;
        
        
        /// <summary>
        /// Horizontal row of copies of the RightIconViewCollection items; it is a child of the
        /// header only while it holds at least one view.
        /// </summary>
        private StackLayout rightIconViewCollectionStackLayout;
        
        /// <summary>
        /// The change callback is empty. The collection instance is set once in BaseInit, and its
        /// changes are observed through CollectionChanged rather than through this callback. The
        /// declared type is IEnumerable, while the getter casts to
        /// ObservableCollection&lt;IconView&gt;.
        /// </summary>
        public static readonly BindableProperty RightIconViewCollectionProperty = BindableProperty.Create(propertyName: nameof(RightIconViewCollection), returnType: typeof(IEnumerable), declaringType: typeof(OnePageHeaderView), defaultValue: null, defaultBindingMode: BindingMode.OneWay, propertyChanged: ((s, a, e) =>
        {
       
        }));

        /// <summary>
        /// There is no setter, so callers change the content of the collection that BaseInit set
        /// up, and each change rebuilds the icon row. Items serve only as templates: their Source,
        /// IsVisible and Command are copied, so changing an item after it is added does not reach
        /// the header.
        /// </summary>
        public ObservableCollection<IconView> RightIconViewCollection
        {
            get { return (ObservableCollection<IconView>) GetValue(RightIconViewCollectionProperty); }
        }
        
        /// <summary>
        /// Rebuilds the whole row on every collection change, whatever the action. It clears the
        /// row, creates one 30x30 icon with a margin of 10 for each item, then detaches the row and
        /// attaches it again at the right edge, vertically centered. With two icons, each measures
        /// 50 wide including margins, so the row is 100 plus the stack's spacing wide.
        /// </summary>
        private void RightIconViewCollection_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            try
            {
                // Both helpers measure the row within the header's current bounds, margins
                // included. The constraints below call them on each layout pass, so the values
                // follow the icons currently in the row.
                Func<RelativeLayout, double> getRightIconViewCollectionStackLayoutHeight = (parent) =>
                {
                    var request = this.rightIconViewCollectionStackLayout.Measure(parent.Width, parent.Height,
                        MeasureFlags.IncludeMargins);
                    return request.Request.Height;
                };

                Func<RelativeLayout, double> getRightIconViewCollectionStackLayoutWidth = (parent) =>
                {
                    var request = this.rightIconViewCollectionStackLayout.Measure(parent.Width, parent.Height,
                        MeasureFlags.IncludeMargins);
                    return request.Request.Width;
                };
                // sender is the collection that raised the event. If it is not an
                // ObservableCollection<IconView>, the row keeps its old children and is only
                // attached again below.
                if (sender is ObservableCollection<IconView> rightIconViewCollection)
                {
                    this.rightIconViewCollectionStackLayout.Children.Clear();
                    foreach (IconView iconView in rightIconViewCollection)
                    {
                        // A new view is built instead of reusing the caller's item, because a view
                        // can have only one parent. The header's own size, color and margin are
                        // applied, so all icons in the row look alike.
                        IconView newIconView = new IconView()
                            {Source = iconView.Source, VerticalOptions = LayoutOptions.Center};
                        newIconView.IsVisible = iconView.IsVisible;
                        newIconView.HeightRequest = 30;
                        newIconView.WidthRequest = 30;
                        newIconView.Foreground = (Color) Application.Current.Resources["headerClickableColor"];
                        newIconView.Margin = new Thickness(10);
                        // A tap runs the item's Command with no parameter; if Command is null, the
                        // icon does nothing.
                        TapGestureRecognizer tapGestureRecognizer = new TapGestureRecognizer()
                            {NumberOfTapsRequired = 1, Command = iconView.Command};
                        newIconView.GestureRecognizers.Add(tapGestureRecognizer);
                        this.rightIconViewCollectionStackLayout.Children.Add(newIconView);
                    }
                }

                // Removing the row first keeps it from being added twice, and drops it entirely
                // once the collection is empty. Remove does nothing if the row is not a child.
                this.Children.Remove(rightIconViewCollectionStackLayout);
                if (this.rightIconViewCollectionStackLayout.Children.Count > 0)
                {
                    // x = parent.Width - row width puts the row flush with the right edge, and y
                    // centers it: with a 56-high header and a 50-high row, y = 28 - 25 = 3.
                    this.Children.Add(rightIconViewCollectionStackLayout,
                        Constraint.RelativeToParent(
                            (parent) => { return parent.Width - getRightIconViewCollectionStackLayoutWidth(parent); }),
                        Constraint.RelativeToParent((parent) =>
                        {
                            return parent.Height / 2 - getRightIconViewCollectionStackLayoutHeight(parent) / 2;
                        }),
                        Constraint.RelativeToParent((parent) => { return getRightIconViewCollectionStackLayoutWidth(parent); }),
                        Constraint.RelativeToParent((parent) => { return getRightIconViewCollectionStackLayoutHeight(parent); }));
                }
      

            }
            catch (Exception exception)
            {
                // Failures during the rebuild are logged and not rethrown, so a bad item leaves
                // the row as far as it got.
                _mitaroLogger.Error(exception.Message, exception);
            }
        }

        /// <summary>
        /// Command for the cancel button. The setter skips equal values, and the change callback
        /// copies the command onto the button's Command, replacing the clear-and-hide command that
        /// BaseInit sets as a fallback.
        /// </summary>
        public ICommand SearchBarCancelButtonCommand
        {
            get { return (ICommand) GetValue(SearchBarCancelButtonCommandProperty); }

            set
            {
                if (Equals(this.SearchBarCancelButtonCommand, value))
                {
                    return;
                }

                SetValue(SearchBarCancelButtonCommandProperty, value);
                this.OnPropertyChanged("SearchBarCancelButtonCommand");
            }
        }

        public static BindableProperty SearchBarCancelButtonCommandProperty = BindableProperty.Create(propertyName: "SearchBarCancelButtonCommand", returnType: typeof(ICommand), declaringType: typeof(OnePageHeaderView), defaultValue: default(ICommand), defaultBindingMode: BindingMode.OneWay, propertyChanged: SearchBarCancelButtonCommandPropertyChanged);

        /// <summary>
        /// Runs after the new value is stored. Assigning the property again here meets the equality
        /// check in the setter and returns at once, so the effective step is copying the command to
        /// the button.
        /// </summary>
        private static void SearchBarCancelButtonCommandPropertyChanged(
            BindableObject bindable,
            object oldValue,
            object newValue)
        {
            OnePageHeaderView headerView = (OnePageHeaderView) bindable;
            headerView.SearchBarCancelButtonCommand = newValue as ICommand;
            headerView.searchBarCancelButton.Command = headerView.SearchBarCancelButtonCommand;
        }

        /// <summary>
        /// True while the header is in search mode. The fallback cancel command in BaseInit sets it
        /// back to false.
        /// </summary>
        public bool IsSearchBarVisible
        {
            get { return (bool) GetValue(IsSearchBarVisibleProperty); }

            set
            {
                if (this.IsSearchBarVisible == value)
                {
                    return;
                }

                SetValue(IsSearchBarVisibleProperty, value);
                OnPropertyChanged(IsSearchBarVisiblePropertyName);
            }
        }

        public static BindableProperty IsSearchBarVisibleProperty = BindableProperty.Create(propertyName: "IsSearchBarVisible", returnType: typeof(bool), declaringType: typeof(OnePageHeaderView), defaultValue: false, defaultBindingMode: BindingMode.OneWay, propertyChanged: IsSearchBarVisiblePropertyChanged);

        public const string IsSearchBarVisiblePropertyName = "IsSearchBarVisible";

        private static void IsSearchBarVisiblePropertyChanged(
            BindableObject bindable,
            object oldValue,
            object newValue)
        {
            // As with the other callbacks, assigning the property again stores an equal value and
            // returns early from the setter.
            OnePageHeaderView headerView = (OnePageHeaderView) bindable;
            headerView.IsSearchBarVisible = (bool) newValue;
            headerView.searchBarCancelButton.IsVisible = (bool) newValue;
            headerView.rightIconViewCollectionStackLayout.IsVisible = !(bool) newValue;
            headerView.searchBar.IsVisible = headerView.IsSearchBarVisible;
            // Which view is swapped depends on the title text at this moment: with no title, the
            // logo; with a title, the label. The avatar and left button are hidden during search;
            // after it, the avatar shows when LeftButtonImage is empty, and the left button unless
            // it is "none" (with no image, the left button lies over the avatar and takes its
            // taps). The cancel button, search bar and right icons are swapped in every case.
            if (string.IsNullOrEmpty(headerView.labelTitle.Text))
            {
                headerView.image.IsVisible = !headerView.IsSearchBarVisible;
            }
            else
            {
                headerView.labelTitle.IsVisible = !headerView.IsSearchBarVisible;
            }
            headerView.cachedImage.IsVisible = !headerView.IsSearchBarVisible && string.IsNullOrEmpty(headerView.LeftButtonImage);
            headerView.leftButton.IsVisible = !headerView.IsSearchBarVisible && headerView.LeftButtonImage != "none";
        }

        /// <summary>
        /// Command run on each keystroke, not only on submit. Each TextChanged event executes it
        /// with the new text: typing "ab" runs it with "a", then with "ab", and clearing the box
        /// through the fallback cancel command runs it with an empty string.
        /// </summary>
        public ICommand SearchTextEnteredCommand
        {
            get { return (ICommand) GetValue(SearchTextEnteredCommandProperty); }

            set
            {
                if (Equals(this.SearchTextEnteredCommand, value))
                {
                    return;
                }

                SetValue(SearchTextEnteredCommandProperty, value);
                OnPropertyChanged(SearchTextEnteredCommandPropertyName);
            }
        }

        public static BindableProperty SearchTextEnteredCommandProperty = BindableProperty.Create(propertyName: "SearchTextEnteredCommand", returnType: typeof(ICommand), declaringType: typeof(OnePageHeaderView), defaultValue: default(ICommand), defaultBindingMode: BindingMode.OneWay, propertyChanged: SearchTextEnteredCommandPropertyChanged);

        public const string SearchTextEnteredCommandPropertyName = "SearchTextEnteredCommand";

        private static void SearchTextEnteredCommandPropertyChanged(
            BindableObject bindable,
            object oldValue,
            object newValue)
        {
            OnePageHeaderView headerView = (OnePageHeaderView) bindable;
            // Detaching the previous handler first leaves exactly one handler per header. The
            // first time, the field is null, and removing null changes nothing.
            headerView.searchBar.TextChanged -= headerView.searchTextChangedHandler;
            // The lambda captures newValue rather than reading the property, so it runs the
            // command passed to this call. The null-conditional call makes the handler do nothing
            // when that command is null.
            headerView.searchTextChangedHandler = ((sender, e) => { (newValue as ICommand)?.Execute(e.NewTextValue); });
            headerView.searchBar.TextChanged += headerView.searchTextChangedHandler;
        }

        /// <summary>
        /// Header title. A non-empty title shows the label and hides the logo, and a null or empty
        /// title shows the logo instead.
        /// </summary>
        public string OnePageHeaderTitle
        {
            get { return (string) GetValue(OnePageHeaderTitleProperty); }

            set
            {
                if (string.Equals(this.OnePageHeaderTitle, value, StringComparison.Ordinal))
                {
                    return;
                }

                SetValue(OnePageHeaderTitleProperty, value);
                OnPropertyChanged(OnePageHeaderTitlePropertyName);
            }
        }

        public static BindableProperty OnePageHeaderTitleProperty = BindableProperty.Create(propertyName: "OnePageHeaderTitle", returnType: typeof(string), declaringType: typeof(OnePageHeaderView), defaultValue: default(string), defaultBindingMode: BindingMode.OneWay, propertyChanged: OnePageHeaderTitlePropertyChanged);

        public const string OnePageHeaderTitlePropertyName = "OnePageHeaderTitle";

        private static void OnePageHeaderTitlePropertyChanged(
            BindableObject bindable,
            object oldValue,
            object newValue)
        {
            OnePageHeaderView headerView = (OnePageHeaderView) bindable;
            // newValue?.ToString() turns null into null text, which the check below treats as
            // empty.
            headerView.labelTitle.Text = newValue?.ToString();
            if (!string.IsNullOrEmpty(headerView.labelTitle.Text))
            {
                headerView.image.IsVisible = false;
                headerView.labelTitle.IsVisible = true;
            }
            else
            {
                headerView.image.IsVisible = true;
                headerView.labelTitle.IsVisible = false;
            }
            // The label's size depends on its text, and its centered x constraint uses that width,
            // so the header is re-measured and laid out at once. For example, a 120-wide title on
            // a 360-wide header is placed at x = 180 - 60 = 120.
            headerView.InvalidateMeasure();
            headerView.ForceLayout();
        }

        /// <summary>
        /// Left-edge image, with three cases: null or empty shows the avatar, "none" hides both the
        /// avatar and the button, and any other value becomes the button's icon while the avatar is
        /// hidden. The default is an empty string, and the binding mode is two-way.
        /// </summary>
        public string LeftButtonImage
        {
            get { return (string) GetValue(LeftButtonImageProperty); }

            set
            {
                if (string.Equals(this.LeftButtonImage, value, StringComparison.Ordinal))
                {
                    return;
                }

                SetValue(LeftButtonImageProperty, value);
                this.OnPropertyChanged("LeftButtonImage");
            }
        }

        private static BindableProperty LeftButtonImageProperty =
            BindableProperty.Create(propertyName: nameof(LeftButtonImage), returnType: typeof(string),
                declaringType:
                typeof(OnePageHeaderView), defaultValue: "", defaultBindingMode: BindingMode.TwoWay,
                propertyChanged: LeftButtonImagePropertyChanged);

        private static void LeftButtonImagePropertyChanged(
            BindableObject bindable,
            object oldValue,
            object newValue)
        {
            OnePageHeaderView headerView = (OnePageHeaderView) bindable;
            // Assigning the property again stores an equal string and returns early; a null value
            // stays null and takes the empty branch below.
            headerView.LeftButtonImage = newValue?.ToString();
            // The source is set before the branches, so it is updated even when the button ends up
            // hidden.
            headerView.leftButton.Source = headerView.LeftButtonImage;

            if (string.IsNullOrEmpty(headerView.LeftButtonImage))
            {
                headerView.cachedImage.IsVisible = true;
                headerView.leftButton.IsVisible = false;
            }
            else if (headerView.LeftButtonImage == "none")
            {
                headerView.cachedImage.IsVisible = false;
                headerView.leftButton.IsVisible = false;
            }
            else
            {
                headerView.cachedImage.IsVisible = false;
                headerView.leftButton.IsVisible = true;
            }
        }

        /// <summary>
        /// Command run when the left button is tapped; its change callback rebuilds the button's
        /// tap recognizer.
        /// </summary>
        public ICommand LeftButtonCommand
        {
            get { return (ICommand) GetValue(LeftButtonCommandProperty); }

            set
            {
                if (object.Equals(this.LeftButtonCommand, value))
                {
                    return;
                }

                SetValue(LeftButtonCommandProperty, value);
                this.OnPropertyChanged("LeftButtonCommand");
            }
        }


        public static BindableProperty LeftButtonCommandProperty =
            BindableProperty.Create(propertyName: nameof(LeftButtonCommand), returnType: typeof(ICommand),
                declaringType:
                typeof(OnePageHeaderView), defaultValue: default(ICommand), defaultBindingMode: BindingMode.OneWay,
                propertyChanged: LeftButtonCommandPropertyChanged);

        /// <summary>
        /// The recognizer holds the command value it was created with, not a binding, so each
        /// change of LeftButtonCommand has to build a new recognizer.
        /// </summary>
        private static void LeftButtonCommandPropertyChanged(
            BindableObject bindable,
            object oldValue,
            object newValue)
        {
            OnePageHeaderView headerView = (OnePageHeaderView) bindable;
            headerView.LeftButtonCommand = newValue as ICommand;
            headerView.CreateLeftButtonGestureRecognizer();
        }

        /// <summary>
        /// Shows or hides the 1-high line across the bottom edge; it is hidden by default.
        /// </summary>
        public bool IsBottomLineVisible
        {
            get { return (bool) GetValue(IsBottomLineVisibleProperty); }

            set
            {
                if (this.IsBottomLineVisible == value)
                {
                    return;
                }

                SetValue(IsBottomLineVisibleProperty, value);
                OnPropertyChanged(IsBottomLineVisiblePropertyName);
            }
        }

        public static BindableProperty IsBottomLineVisibleProperty = BindableProperty.Create(propertyName: "IsBottomLineVisible", returnType: typeof(bool), declaringType: typeof(OnePageHeaderView), defaultValue: false, defaultBindingMode: BindingMode.OneWay, propertyChanged: IsBottomLineVisiblePropertyChanged);

        public const string IsBottomLineVisiblePropertyName = "IsBottomLineVisible";

        private static void IsBottomLineVisiblePropertyChanged(
            BindableObject bindable,
            object oldValue,
            object newValue)
        {
            OnePageHeaderView headerView = (OnePageHeaderView) bindable;
            headerView.boxViewBottomLine.IsVisible = (bool)newValue;
        }

        /// <summary>
        /// Builds every child before adding any of them, because the constraint lambdas and the
        /// RelativeToView constraint refer to those views. The order of the Children.Add calls sets
        /// the drawing order, so later children draw over earlier ones: the left button lies over
        /// the avatar, and the bottom line lies over everything. An exception anywhere is logged,
        /// and the steps after the failing one do not run.
        /// </summary>
        private void BaseInit()
        {
            try
            {
                OneImageConverter converter = new OneImageConverter();
                // The user manager is read as a singleton instance, while the logger comes from
                // the dependency service.
                _currentUserManager = CurrentUserManager.Instance;
                _mitaroLogger = DependencyServiceManager.DependencyService.Get<IMitaroLogger>();

                // Each header gets its own collection. Subscribing to CollectionChanged right
                // after this is what makes later additions rebuild the icon row.
                SetValue(RightIconViewCollectionProperty, new ObservableCollection<IconView>());
                RightIconViewCollection.CollectionChanged += RightIconViewCollection_CollectionChanged;
                
                HorizontalOptions = LayoutOptions.FillAndExpand;
                // The height is 44 on iOS, and 56 on Android and on every other platform.
                switch (Device.RuntimePlatform)
                {
                    case Device.iOS:
                        HeightRequest = 44;
                        break;

                    case Device.Android:
                        HeightRequest = 56;
                        break;

                    default:
                        HeightRequest = 56;
                        break;
                }

                ImageSource image;

                // If the conversion of the user image throws, for example when there is no current
                // user, the bundled placeholder file name is used instead.
                try
                {
                    image =
                        (ImageSource) converter.Convert(_currentUserManager.CurrentUser.image, null,
                            "placeholder_image.png", null);
                }
                catch (Exception exception)
                {
                    _mitaroLogger.Error(exception.Message, exception);
                    image = (ImageSource) "placeholder_image.png";
                }

                // The same placeholder is shown while the avatar loads and when loading fails.
                ImageSource placeholderImage =
                    (ImageSource) converter.Convert("placeholder_image.png", null,
                        "placeholder_image.png", null);

                // The circle transformation crops the avatar to a circle after AspectFill has
                // filled its box.
                List<FFImageLoading.Work.ITransformation> list = new List<FFImageLoading.Work.ITransformation>();
                CircleTransformation circleTransformation = new CircleTransformation();
                list.Add(circleTransformation);

                cachedImage = new CachedImage
                {
                    Aspect = Aspect.AspectFill,
                    Source = image,
                    LoadingPlaceholder = placeholderImage,
                    ErrorPlaceholder = placeholderImage,
                    Margin = new Thickness(10),
                    Transformations = list
                };

                // The logo has no size constraints, so its own measured request decides its size.
                this.image = new Image() {Source = "navlogo.png", Aspect = Aspect.AspectFit};
                // The search bar starts hidden, and its width comes from the constraint given when
                // it is added.
                this.searchBar = new SearchBar
                {
                    HeightRequest = 40,
                    Margin = new Thickness(5, 0, 10, 0),
                    HorizontalOptions = LayoutOptions.Start,
                    Placeholder = AppResources.suchen,
                    IsVisible = false,
                    Style = (Style) Application.Current.Resources["searchBarStyle"]
                };

                // In a newly constructed header, SearchBarCancelButtonCommand still has its null
                // default, so the local fallback is used until a command is bound. The fallback
                // clears the text, which fires TextChanged with an empty string, and then leaves
                // search mode.
                this.searchBarCancelButton = new Button()
                {
                    BackgroundColor = Color.Transparent,
                    TextColor = (Color) Application.Current.Resources["clickableColor"],
                    Command = SearchBarCancelButtonCommand ?? new Command((obj) =>
                    {
                        this.searchBar.Text = string.Empty;
                        this.IsSearchBarVisible = false;
                    }),
                    HeightRequest = 40,
                    FontSize = 16,
                    Text = AppResources.abbrechen,
                    Margin = new Thickness(5, 0, 10, 0),
                    IsVisible = this.IsSearchBarVisible
                };

                // Adds a tap recognizer holding the SearchBarCancelButtonCommand value current at
                // this moment; later command changes update Button.Command but not this
                // recognizer.
                CreateSearchBarCancelButtonRecognizer();

                // The label stays hidden until a non-empty title is set.
                this.labelTitle = new Label
                {
                    Margin = new Thickness(10, 0, 0, 0),
                    BackgroundColor = Color.Transparent,
                    TextColor = (Color) Application.Current.Resources["pageHeaderFontColor"],
                    LineBreakMode = LineBreakMode.TailTruncation,
                    FontSize = 18,
                    IsVisible = false
                };

                // Turns null or "none" into an empty string, so the header starts with the avatar
                // visible; with the default "" this branch is skipped.
                if (this.LeftButtonImage == null || this.LeftButtonImage == "none")
                {
                    this.LeftButtonImage = "";
                }

                // The button starts visible even with an empty source, lying over the avatar.
                this.leftButton = new IconView()
                {
                    Source = this.LeftButtonImage,
                    VerticalOptions = LayoutOptions.Center,
                    IsVisible = true,
                    HeightRequest = 30,
                    WidthRequest = 30,
                    Foreground = (Color) Application.Current.Resources["headerClickableColor"],
                    Margin = new Thickness(10)
                };

                // Connects taps on the left button to LeftButtonCommand, which is still null in a
                // new header.
                CreateLeftButtonGestureRecognizer();

                // The line's visibility starts from IsBottomLineVisible, which is false by
                // default.
                this.boxViewBottomLine = new BoxView
                {
                    BackgroundColor = (Color) Application.Current.Resources["pageHeaderBottomLine"],
                    HeightRequest = 1,
                    IsVisible = this.IsBottomLineVisible
                };

                // Refreshes the avatar each time a UserInformationPageViewModel sends
                // "UserPictureChanged". It repeats the conversion and placeholder fallback used
                // above, and it reads the current user again at that moment.
                MessagingCenter.Subscribe<UserInformationPageViewModel>(
                    this, "UserPictureChanged",
                    sender =>
                    {
                        ImageSource oimage;

                        try
                        {
                            oimage =
                                (ImageSource) converter.Convert(_currentUserManager.CurrentUser.image, null,
                                    "placeholder_image.png", null);
                        }
                        catch (Exception exception)
                        {
                            _mitaroLogger.Error(exception.Message, exception);
                            oimage = (ImageSource) "placeholder_image.png";
                        }

                        cachedImage.Source = oimage;
                    });

                // Each helper measures one child within the header's current size, margins
                // included, so the constraints follow the child's requested size on every layout
                // pass.
                Func<RelativeLayout, double> getImageHeight = (parent) =>
                {
                    var request = this.image.Measure(parent.Width, parent.Height, MeasureFlags.IncludeMargins);
                    return request.Request.Height;
                };

                Func<RelativeLayout, double> getImageWidth = (parent) =>
                {
                    var request = this.image.Measure(parent.Width, parent.Height, MeasureFlags.IncludeMargins);
                    return request.Request.Width;
                };

                Func<RelativeLayout, double> getCachedImageHeight = (parent) =>
                {
                    var request = this.cachedImage.Measure(parent.Width, parent.Height,
                        MeasureFlags.IncludeMargins);
                    return request.Request.Height;
                };

                Func<RelativeLayout, double> getSearchBarHeight = (parent) =>
                {
                    var request = this.searchBar.Measure(parent.Width, parent.Height, MeasureFlags.IncludeMargins);
                    return request.Request.Height;
                };

                Func<RelativeLayout, double> getSearchBarWidth = (parent) =>
                {
                    var request = this.searchBar.Measure(parent.Width, parent.Height, MeasureFlags.IncludeMargins);
                    return request.Request.Width;
                };

                Func<RelativeLayout, double> getSearchBarCancelButtonHeight = (parent) =>
                {
                    var request = this.searchBarCancelButton.Measure(parent.Width, parent.Height,
                        MeasureFlags.IncludeMargins);
                    return request.Request.Height;
                };

                Func<RelativeLayout, double> getSearchBarCancelButtonWidth = (parent) =>
                {
                    var request = this.searchBarCancelButton.Measure(parent.Width, parent.Height,
                        MeasureFlags.IncludeMargins);
                    return request.Request.Width;
                };

                Func<RelativeLayout, double> getLabelTitleHeight = (parent) =>
                {
                    var request = this.labelTitle.Measure(parent.Width, parent.Height, MeasureFlags.IncludeMargins);
                    return request.Request.Height;
                };

                Func<RelativeLayout, double> getLabelTitleWidth = (parent) =>
                {
                    var request = this.labelTitle.Measure(parent.Width, parent.Height, MeasureFlags.IncludeMargins);
                    return request.Request.Width;
                };

                Func<RelativeLayout, double> getLeftButtonHeight = (parent) =>
                {
                    var request = this.leftButton.Measure(parent.Width, parent.Height, MeasureFlags.IncludeMargins);
                    return request.Request.Height;
                };

                Func<RelativeLayout, double> getBottomLineHeight = (parent) =>
                {
                    var request = this.boxViewBottomLine.Measure(parent.Width, parent.Height,
                        MeasureFlags.IncludeMargins);
                    return request.Request.Height;
                };

                // The icon row is created empty; only the collection change handler adds it to the
                // header.
                this.rightIconViewCollectionStackLayout = new StackLayout
                {
                    Orientation = StackOrientation.Horizontal
                };
                
                // The logo is centered both ways: on a 360x56 header, a 100x40 logo sits at x =
                // 180 - 50 = 130 and y = 28 - 20 = 8.
                this.Children.Add(this.image,
                                  Constraint.RelativeToParent((parent) =>                     {                       return parent.Width / 2 - getImageWidth(parent) / 2;                     }),                     Constraint.RelativeToParent((parent) =>                     {                       return parent.Height / 2 - getImageHeight(parent) / 2;                     }));
                
                // x is 0, the header's own left edge, since child coordinates are relative to the
                // header.
                this.Children.Add(this.cachedImage,
                                  Constraint.RelativeToParent((parent) =>                     {                       return 0;                     }),                     Constraint.RelativeToParent((parent) =>                     {                       return parent.Height / 2 - getCachedImageHeight(parent) / 2;                     }));

                // The search bar is centered by its measured size, and its width constraint is the
                // header width minus the cancel button width: on a 360-wide header with an 80-wide
                // button, that is 280.
                this.Children.Add(this.searchBar,
                                  Constraint.RelativeToParent((parent) =>                                              {                                                  return parent.Width / 2 - getSearchBarWidth(parent) /2;                                              }),                                 Constraint.RelativeToParent((parent) =>                                            {                                                return parent.Height / 2 - getSearchBarHeight(parent) / 2;                                            }),                                 Constraint.RelativeToView(this.searchBarCancelButton, (parent, view) =>                                                {                                                    return parent.Width - getSearchBarCancelButtonWidth(parent);                                                }));

              
                // The cancel button sits flush right and vertically centered, sized to its own
                // measured request.
                this.Children.Add(this.searchBarCancelButton,
                  Constraint.RelativeToParent((parent) =>                                            {                                                return parent.Width - getSearchBarCancelButtonWidth(parent);                                            }),                     Constraint.RelativeToParent((parent) =>                     {                         return parent.Height / 2 - getSearchBarCancelButtonHeight(parent) / 2;                     }),                     Constraint.RelativeToParent((parent) =>                     {                         return getSearchBarCancelButtonWidth(parent);                     }),                     Constraint.RelativeToParent((parent) =>                     {                         return getSearchBarCancelButtonHeight(parent);                     }));

                this.Children.Add(this.labelTitle,
                                  Constraint.RelativeToParent((parent) =>                   {                     return parent.Width / 2 - getLabelTitleWidth(parent) / 2;                   }),                                            Constraint.RelativeToParent((parent) =>                   {                     return parent.Height / 2 - getLabelTitleHeight(parent) / 2;                   }));

                // The left button sits at x = 0. Measured with margins it is 30 + 10 + 10 = 50
                // high, so on a 56-high header y = 28 - 25 = 3.
                this.Children.Add(this.leftButton,
                                  Constraint.RelativeToParent((parent) =>                     {                       return 0;                     }),                     Constraint.RelativeToParent((parent) =>                     {                       return parent.Height / 2 - getLeftButtonHeight(parent) / 2;                     }));

                // Stretches the line across the full width at the bottom: with a height of 56, a
                // 1-high line sits at y = 55.
                this.Children.Add(this.boxViewBottomLine, Constraint.RelativeToParent((parent) => { return 0; }),Constraint.RelativeToParent((parent) => { return parent.Height - getBottomLineHeight(parent); }), Constraint.RelativeToParent((parent) => { return parent.Width; }), Constraint.RelativeToParent((parent) => { return getBottomLineHeight(parent); }));
            
                
                // Forces a layout whenever the title label's width changes, so its centered x is
                // worked out again with the new width.
                UpdateConstraintsBasedOnWidth(this, this.labelTitle);
                

            }
            catch (Exception exception)
            {
                // A failure here is logged, and the header keeps whatever children were added
                // before it.
                _mitaroLogger.Error(exception.Message, exception);
            }
        }

        /// <summary>
        /// Adds one recognizer without clearing any existing ones; BaseInit is its only caller.
        /// </summary>
        private void CreateSearchBarCancelButtonRecognizer()
        {
            var tapGestureRecognizer = new TapGestureRecognizer
            {
                NumberOfTapsRequired = 1, Command = this.SearchBarCancelButtonCommand
            };

            this.searchBarCancelButton.GestureRecognizers.Add(tapGestureRecognizer);
        }

        /// <summary>
        /// Clearing first leaves one recognizer after each command change; otherwise a single tap
        /// would run both the old command and the new one.
        /// </summary>
        private void CreateLeftButtonGestureRecognizer()
        {
            var tapGestureRecognizer = new TapGestureRecognizer {NumberOfTapsRequired = 1, Command = this.LeftButtonCommand};
            this.leftButton.GestureRecognizers.Clear();
            this.leftButton.GestureRecognizers.Add(tapGestureRecognizer);
        }

        /// <summary>
        /// All setup happens in BaseInit, so the property callbacks find the child views already
        /// created.
        /// </summary>
        public OnePageHeaderView() : base() => this.BaseInit();

        /// <summary>
        /// Layouts do not re-run constraints just because a child's width changes, so this handler
        /// forces a layout whenever the view raises a Width change. The handler stays attached for
        /// the life of the view, and it is static so it works with any layout and view pair.
        /// </summary>
        public static void UpdateConstraintsBasedOnWidth(RelativeLayout layout, View view)
        {
            view.PropertyChanged += (sender, e) =>
            {
                if (e.PropertyName == nameof(View.Width))
                    layout.ForceLayout();
            };
        }
    }
}
