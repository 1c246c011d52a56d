/*
 * Shows an avatar as a circular image placed inside a RelativeLayout. The constructor creates the
 * image and adds it before any value can arrive. After that, the AvatarSource change callback
 * writes each new value into that image. The layout constraints pin the image to the left edge and
 * centre it vertically.
 */
using System;
using ImageCircle.Forms.Plugin.Abstractions;
using Xamarin.Forms;

namespace One
{
    public class OneAvatar: RelativeLayout
    {
        private CircleImage circleImageAvatar;
        private CircleImage circleImageOnlineStatus;

        private static OneImageConverter converter = new OneImageConverter();

        /// <summary>
        /// The default is an empty string and the mode is TwoWay. AvatarSourcePropertyChanged runs
        /// only when the stored value changes.
        /// </summary>
        private static BindableProperty AvatarSourceProperty = BindableProperty.Create("AvatarSource", typeof(object), typeof(OneAvatar), "", BindingMode.TwoWay, null, AvatarSourcePropertyChanged);
        public object AvatarSource
        {
            get { return GetValue(AvatarSourceProperty); }
            set
            {
                if (object.Equals(AvatarSource, value))
                {
                    return;
                }
                SetValue(AvatarSourceProperty, value);
                OnPropertyChanged("AvatarSource");
            }
        }

        private static void AvatarSourcePropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var avatarBindable = (OneAvatar)bindable;

            // The value is turned into text and assigned to Source through the implicit
            // string-to-ImageSource conversion; null stays a null string.
            avatarBindable.circleImageAvatar.Source = newValue?.ToString();
        }

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();
        }

        public OneAvatar(): base()
        {
            baseInit();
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
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand
            };

            var getAvatarHeight = new Func<RelativeLayout, double>(parent => circleImageAvatar
                                                                   .Measure(parent.Width, parent.Height)
                                                                   .Request.Height);
            // The y constraint centres the image: a parent 100 high with a measured image height
            // of 60 gives y = 50 - 30 = 20, while x stays fixed at 0.
            Children.Add(circleImageAvatar, Constraint.RelativeToParent((parent) => { return 0; }), Constraint.RelativeToParent(parent => parent.Height / 2 - getAvatarHeight(parent) / 2));
        }
    }
}
