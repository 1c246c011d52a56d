/*
 * Declares the bindable properties a participant row accepts from XAML. Each one pairs a static
 * BindableProperty with a CLR property whose getter and setter go through GetValue and SetValue.
 * That pairing is what lets bindings and styles target the property. The class assigns no View, so
 * setting these only stores values on the cell.
 */
using System.Windows.Input;
using Xamarin.Forms;

namespace One
{
    /// <summary>
    /// The participant row that ChatInformationPage.xaml names, with the properties it sets. The
    /// page shows its own row instead (ChatInformationPage.ParticipantRow.xaml.cs), which has what
    /// the row needs.
    /// </summary>
    public class ContextActionPRCell : ViewCell
    {
        /// <summary>
        /// Registered under the CLR property's name via nameof, which XAML uses to find it. No
        /// default is given, so an unset Command reads as null.
        /// </summary>
        public static readonly BindableProperty CommandProperty = BindableProperty.Create(nameof(Command), typeof(ICommand), typeof(ContextActionPRCell));
        public static readonly BindableProperty CommandParameterProperty = BindableProperty.Create(nameof(CommandParameter), typeof(object), typeof(ContextActionPRCell));
        public static readonly BindableProperty ImageSourceProperty = BindableProperty.Create(nameof(ImageSource), typeof(ImageSource), typeof(ContextActionPRCell));
        public static readonly BindableProperty MainTitleTextProperty = BindableProperty.Create(nameof(MainTitleText), typeof(string), typeof(ContextActionPRCell));
        public static readonly BindableProperty MainDetailTextProperty = BindableProperty.Create(nameof(MainDetailText), typeof(string), typeof(ContextActionPRCell));
        public static readonly BindableProperty RightLabelTextProperty = BindableProperty.Create(nameof(RightLabelText), typeof(string), typeof(ContextActionPRCell));
        /// <summary>
        /// Unlike the other text properties, this one defaults to "Left" when XAML sets nothing. No
        /// validation or coercion callback is registered, so any other string is stored as given.
        /// </summary>
        public static readonly BindableProperty DockThumbnailBadgeConfigProperty = BindableProperty.Create(nameof(DockThumbnailBadgeConfig), typeof(string), typeof(ContextActionPRCell), "Left");
        /// <summary>
        /// Typed object rather than a view or string, so any bound value is accepted and returned
        /// unchanged.
        /// </summary>
        public static readonly BindableProperty ThumbnailBadgeProperty = BindableProperty.Create(nameof(ThumbnailBadge), typeof(object), typeof(ContextActionPRCell));
        public static readonly BindableProperty ThumbnailBadgeTextProperty = BindableProperty.Create(nameof(ThumbnailBadgeText), typeof(string), typeof(ContextActionPRCell));
        /// <summary>
        /// Color is a struct, so it needs a registered default. Color.Default here keeps the
        /// unboxing getter from ever reading null.
        /// </summary>
        public static readonly BindableProperty BadgeColorProperty = BindableProperty.Create(nameof(BadgeColor), typeof(Color), typeof(ContextActionPRCell), Color.Default);

        /// <summary>
        /// Each getter casts to the type registered on its BindableProperty. Changing a property's
        /// type means changing both declarations together.
        /// </summary>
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
    }
}
