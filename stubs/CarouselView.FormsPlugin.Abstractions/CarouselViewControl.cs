// Stands in for CarouselView.FormsPlugin.Abstractions.CarouselViewControl. The app sets in XAML
// ItemsSource and Position (TwoWay) bindings, ItemTemplate (a DataTemplateSelector resource or an
// inline DataTemplate), Orientation="Horizontal", ShowIndicators, IndicatorsTintColor,
// IndicatorsShape="Circle" and PositionSelected="Handle_PositionSelected"; in C# it uses
// ItemsSourceProperty, PositionProperty, OrientationProperty, ShowIndicatorsProperty,
// ItemTemplateProperty, and reads ItemsSource and Position in the PositionSelected handler.
using System;
using System.Collections;
using System.Collections.Specialized;
using Xamarin.Forms;

namespace CarouselView.FormsPlugin.Abstractions
{
    public enum CarouselViewOrientation
    {
        Horizontal
    }

    public enum IndicatorsShape
    {
        Circle
    }

    /// <summary>
    /// Realises one view per item of ItemsSource from ItemTemplate (a selector picks the template
    /// per item), with the item as its BindingContext. All realised views are kept in Children;
    /// only the one at Position is visible and laid out.
    /// </summary>
    public class CarouselViewControl : Layout<View>
    {
        public static readonly BindableProperty ItemsSourceProperty =
            BindableProperty.Create(nameof(ItemsSource), typeof(IEnumerable), typeof(CarouselViewControl), null,
                propertyChanged: OnItemsSourceChanged);

        public static readonly BindableProperty ItemTemplateProperty =
            BindableProperty.Create(nameof(ItemTemplate), typeof(DataTemplate), typeof(CarouselViewControl), null,
                propertyChanged: (bindable, oldValue, newValue) => ((CarouselViewControl)bindable).Realise());

        public static readonly BindableProperty PositionProperty =
            BindableProperty.Create(nameof(Position), typeof(int), typeof(CarouselViewControl), 0, BindingMode.TwoWay,
                propertyChanged: (bindable, oldValue, newValue) => ((CarouselViewControl)bindable).OnPositionChanged());

        public static readonly BindableProperty OrientationProperty =
            BindableProperty.Create(nameof(Orientation), typeof(CarouselViewOrientation), typeof(CarouselViewControl), CarouselViewOrientation.Horizontal);

        public static readonly BindableProperty ShowIndicatorsProperty =
            BindableProperty.Create(nameof(ShowIndicators), typeof(bool), typeof(CarouselViewControl), false);

        public IEnumerable ItemsSource
        {
            get { return (IEnumerable)GetValue(ItemsSourceProperty); }
            set { SetValue(ItemsSourceProperty, value); }
        }

        public DataTemplate ItemTemplate
        {
            get { return (DataTemplate)GetValue(ItemTemplateProperty); }
            set { SetValue(ItemTemplateProperty, value); }
        }

        /// <summary>
        /// Index of the item shown.
        /// </summary>
        public int Position
        {
            get { return (int)GetValue(PositionProperty); }
            set { SetValue(PositionProperty, value); }
        }

        /// <summary>
        /// The swipe direction.
        /// </summary>
        public CarouselViewOrientation Orientation
        {
            get { return (CarouselViewOrientation)GetValue(OrientationProperty); }
            set { SetValue(OrientationProperty, value); }
        }

        /// <summary>
        /// Whether page dots are drawn under the items.
        /// </summary>
        public bool ShowIndicators
        {
            get { return (bool)GetValue(ShowIndicatorsProperty); }
            set { SetValue(ShowIndicatorsProperty, value); }
        }

        public Color IndicatorsTintColor { get; set; }

        public IndicatorsShape IndicatorsShape { get; set; }

        /// <summary>
        /// Raised after Position has changed to an index that has an item.
        /// </summary>
        public event EventHandler<SelectedPositionChangedEventArgs> PositionSelected;

        private static void OnItemsSourceChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var carousel = (CarouselViewControl)bindable;
            if (oldValue is INotifyCollectionChanged oldCollection)
            {
                oldCollection.CollectionChanged -= carousel.OnItemsChanged;
            }
            if (newValue is INotifyCollectionChanged newCollection)
            {
                newCollection.CollectionChanged += carousel.OnItemsChanged;
            }
            carousel.Realise();
        }

        private void OnItemsChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            Realise();
        }

        /// <summary>
        /// Builds the views anew for the current items.
        /// </summary>
        private void Realise()
        {
            Children.Clear();
            var template = ItemTemplate;
            var items = ItemsSource;
            if (template == null || items == null)
            {
                return;
            }
            foreach (var item in items)
            {
                // A selector is asked with the item and this control; its template is realised at
                // once, since a selector may reuse one template object for several items.
                var itemTemplate = template is DataTemplateSelector selector ? selector.SelectTemplate(item, this) : template;
                if (itemTemplate == null)
                {
                    continue;
                }
                var view = (View)itemTemplate.CreateContent();
                view.BindingContext = item;
                Children.Add(view);
            }
            ShowCurrent();
        }

        private void OnPositionChanged()
        {
            ShowCurrent();
            var position = Position;
            if (ItemsSource is IList list && position >= 0 && position < list.Count)
            {
                PositionSelected?.Invoke(this, new SelectedPositionChangedEventArgs(position));
            }
        }

        private void ShowCurrent()
        {
            for (int i = 0; i < Children.Count; i++)
            {
                Children[i].IsVisible = i == Position;
            }
            InvalidateLayout();
        }

        protected override SizeRequest OnMeasure(double widthConstraint, double heightConstraint)
        {
            var position = Position;
            if (position >= 0 && position < Children.Count)
            {
                return Children[position].Measure(widthConstraint, heightConstraint, MeasureFlags.IncludeMargins);
            }
            return new SizeRequest(Size.Zero);
        }

        protected override void LayoutChildren(double x, double y, double width, double height)
        {
            var position = Position;
            if (position >= 0 && position < Children.Count)
            {
                LayoutChildIntoBoundingRegion(Children[position], new Rectangle(x, y, width, height));
            }
        }
    }
}
