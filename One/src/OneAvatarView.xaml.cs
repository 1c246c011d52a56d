/*
 * Shows an avatar as a circular image inside relativeLayout, with the picture given by the
 * AvatarSource string. The constructor loads the XAML first, and only then does baseInit create
 * the image and add it to relativeLayout. Both steps must finish before the change callback writes
 * to the image. Whenever the binding context changes, AvatarSource is rebound to the AvatarSource
 * path of the new context.
 */
using System;
using ImageCircle.Forms.Plugin.Abstractions;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace One
{
    [XamlCompilation(XamlCompilationOptions.Skip)]
    public partial class OneAvatarView : ContentView
    {
        private CircleImage circleImageAvatar;
        private static OneImageConverter converter = new OneImageConverter();

        public OneAvatarView()
        {
            InitializeComponent();
            baseInit();
        }

        private static BindableProperty AvatarSourceProperty = BindableProperty.Create("AvatarSource", typeof(string), typeof(OneAvatar), "", BindingMode.TwoWay, null, AvatarSourcePropertyChanged);
        public string AvatarSource
        {
            get { return (string)GetValue(AvatarSourceProperty); }
            set
            {
                if (string.Equals(AvatarSource, value, StringComparison.Ordinal))
                    return;
                SetValue(AvatarSourceProperty, value);
                OnPropertyChanged(nameof(AvatarSource));
            }
        }

        private static void AvatarSourcePropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var avatarBindable = (OneAvatarView)bindable;
            
            // Null becomes an empty string before conversion. The file name
            // "placeholder_image.png" is passed as the converter parameter, and the result is cast
            // to ImageSource.
            avatarBindable.circleImageAvatar.Source = (ImageSource)converter.Convert(newValue?.ToString() ?? string.Empty, null, "placeholder_image.png", null);
        }

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();

            // Removes any earlier binding before adding the new one, so the property follows only
            // the current context.
            RemoveBinding(AvatarSourceProperty);
            SetBinding(AvatarSourceProperty, new Binding("AvatarSource"));
        }

        private void baseInit()
        {
            Margin = new Thickness(0, 0, 0, 0);
            HorizontalOptions = LayoutOptions.FillAndExpand;
            VerticalOptions = LayoutOptions.FillAndExpand;
            
            circleImageAvatar = new CircleImage()
            {
                Aspect = Aspect.AspectFill,
                BindingContext = BindingContext,
            };

            var getAvatarHeight = new Func<RelativeLayout, double>(parent => circleImageAvatar
                                                                   .Measure(parent.Width, parent.Height)
                                                                   .Request.Height);
            // Centred the same way: a parent 80 high with an image 40 high gives y = 20. The x
            // position is taken from the parent's X.
            relativeLayout.Children.Add(circleImageAvatar, Constraint.RelativeToParent((parent) => { return parent.X; }), Constraint.RelativeToParent(parent => parent.Height / 2 - getAvatarHeight(parent) / 2));
        }
    }
}
